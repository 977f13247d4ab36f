/*
 * Shows a fixed-size dialog that edits a copy of the app configuration. It has one read-only
 * capture box per hotkey, plus numeric fields for the recording delay and the microphone gain.
 * Each control writes into that copy as soon as it changes, and Result hands the copy back. The
 * dialog's OK or Cancel result tells the caller whether to use it.
 */
using System;

using System.Drawing;

using System.Windows.Forms;



namespace ExtendedSnippingTool;



public class SettingsForm : Form
{
	private readonly AppConfig _config;

	public AppConfig Result => _config;

	public SettingsForm(AppConfig current)

	{

		string RowCaption(string action, string source) => Loc.T(action) + " – " + Loc.T(source) + ":";



		// Every edit below goes to this clone, and Result returns it whichever button closed the
		// dialog.
		_config = current.Clone();

		Text = Loc.T("Set hotkeys");

		FormBorderStyle = FormBorderStyle.FixedDialog;

		MaximizeBox = false;

		MinimizeBox = false;

		StartPosition = FormStartPosition.CenterScreen;



		Controls.Add(new Label { Text = Loc.T("Click into a field and press the desired combination (with Ctrl / Alt / Shift)."), Left = 12, Top = 12, Width = 416, Height = 36 });



		var rows = new (string Label, Hotkey Target)[]
		{
			(Loc.T("Choose action")  + ":", _config.Chooser),
			(RowCaption("Save", "Full screen"),  _config.FullScreen),
			(RowCaption("Save", "Region"),       _config.Region),
			(RowCaption("Copy to clipboard", "Full screen"), _config.Clipboard),
			(RowCaption("Copy to clipboard", "Region"), _config.ClipboardRegion),
			(RowCaption("Print", "Full screen"), _config.Print),
			(RowCaption("Print", "Region"),      _config.PrintRegion),
			(RowCaption("Edit", "Full screen"),  _config.Snip),
			(RowCaption("Edit", "Region"),       _config.SnipRegion),
			(RowCaption("Record video", "Full screen"), _config.RecordFull),
			(RowCaption("Record video", "Region"), _config.RecordRegion),
			(RowCaption("Record video", "Application"), _config.RecordWindow),
		};



		// Rows stack 54 px apart starting at 52, with the caption at top and the box 20 px below.
		// With these 12 rows the delay field lands at 52 + 12 × 54 = 700, the gain at 748, the
		// buttons at 804, and the client height comes to 844.
		int top = 52;

		foreach (var (label, target) in rows)

		{

			Controls.Add(new Label { Text = label, Left = 12, Top = top, Width = 416 });

			Controls.Add(MakeCaptureBox(target, top + 20));

			top += 54;

		}



		Controls.Add(new Label { Text = Loc.T("Delay before recording (seconds):"), Left = 12, Top = top + 4, Width = 300 });

		// The stored value is clamped because NumericUpDown throws when Value is set outside
		// Minimum–Maximum.
		var delay = new NumericUpDown

		{

			Left = 330,

			Top = top,

			Width = 98,

			Minimum = 0,

			Maximum = 60,

			Value = Math.Clamp(_config.RecordDelaySeconds, 0, 60)

		};

		delay.ValueChanged += (_, _) => _config.RecordDelaySeconds = (int)delay.Value;

		Controls.Add(delay);

		top += 48;



		Controls.Add(new Label { Text = Loc.T("Microphone gain:"), Left = 12, Top = top + 4, Width = 300 });

		var micGain = new NumericUpDown

		{

			Left = 330,

			Top = top,

			Width = 98,

			Minimum = 1,

			Maximum = 20,

			DecimalPlaces = 1,

			Increment = 0.5m,

			Value = (decimal)Math.Clamp(_config.MicGain, 1.0, 20.0)

		};

		micGain.ValueChanged += (_, _) => _config.MicGain = (double)micGain.Value;

		Controls.Add(micGain);

		top += 48;



		var ok = new Button { Text = "OK", Left = 272, Top = top + 8, Width = 75, DialogResult = DialogResult.OK };

		var cancel = new Button { Text = Loc.T("Cancel"), Left = 353, Top = top + 8, Width = 75, DialogResult = DialogResult.Cancel };

		Controls.Add(ok);

		Controls.Add(cancel);

		AcceptButton = ok;

		CancelButton = cancel;



		ClientSize = new Size(440, top + 48);

	}



	private TextBox MakeCaptureBox(Hotkey target, int top)

	{

		var box = new TextBox

		{

			Left = 12,

			Top = top,

			Width = 416,

			ReadOnly = true,

			TextAlign = HorizontalAlignment.Center,

			Font = new Font(Font.FontFamily, 11, FontStyle.Bold),

			Text = target.Describe()

		};



		box.KeyDown += (_, e) =>

		{

			CaptureInto(target, box, e);

		};



		return box;

	}



	private static void CaptureInto(Hotkey target, TextBox box, KeyEventArgs e)

	{

		// Suppressing the press keeps the key itself out of the box; its text changes only through
		// Describe.
		e.SuppressKeyPress = true;

		// Modifier-only keys are ignored, wait for the real key

		var k = e.KeyCode;

		// A bare Ctrl, Shift, Alt (Menu) or Windows press returns early and leaves the target
		// unchanged until a non-modifier key arrives with the modifiers held.
		if (k == Keys.ShiftKey || k == Keys.ControlKey || k == Keys.Menu ||

			k == Keys.LWin || k == Keys.RWin)

			return;



		target.Ctrl = e.Control;

		target.Alt = e.Alt;

		target.Shift = e.Shift;

		target.Key = e.KeyCode;

		box.Text = target.Describe();

	}

}
