using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;

namespace ExtendedSnippingTool;

/// <summary>Das Tray-Programm: Symbol mit Menü, globale Hotkeys, Screenshots, Einstellungen und Sprache.</summary>
internal sealed class TrayContext : ApplicationContext
{
    const string AppName = "Extended Snipping Tool";

    readonly ContextMenuStrip _menu = new();
    readonly NotifyIcon _tray;
    readonly HotkeyWindow _hotkeys = new();
    readonly System.Windows.Forms.Timer _recordTimer = new() { Interval = 500 };
    AppConfig _config;
    ScreenRecorder? _recorder;
    ToolStripMenuItem _stopItem = new();

    public TrayContext()
    {
        _config = AppConfig.Load();
        Loc.Language = _config.Language;
        BuildMenu();
        RegisterHotkeys();
        _tray = new() { Icon = SystemIcons.Application, Text = AppName, ContextMenuStrip = _menu, Visible = true };
        _recordTimer.Tick += (_, _) => ShowElapsed();
    }

    internal ContextMenuStrip Menu => _menu;
    internal HotkeyWindow Hotkeys => _hotkeys;

    /// <summary>Every action with its caption parts and hotkey, in the order of the Settings rows.</summary>
    (string Action, string Source, Hotkey Key, Action Run)[] Actions() => new (string, string, Hotkey, Action)[]
    {
        ("Save", "Full screen", _config.FullScreen, () => Shot(false, SaveImage)),
        ("Save", "Region", _config.Region, () => Shot(true, SaveImage)),
        ("Copy to clipboard", "Full screen", _config.Clipboard, () => Shot(false, CopyImage)),
        ("Copy to clipboard", "Region", _config.ClipboardRegion, () => Shot(true, CopyImage)),
        ("Print", "Full screen", _config.Print, () => Shot(false, PrintImage)),
        ("Print", "Region", _config.PrintRegion, () => Shot(true, PrintImage)),
        ("Edit", "Full screen", _config.Snip, () => Shot(false, EditImage)),
        ("Edit", "Region", _config.SnipRegion, () => Shot(true, EditImage)),
        ("Record video", "Full screen", _config.RecordFull, () => Record(false, false)),
        ("Record video", "Region", _config.RecordRegion, () => Record(true, false)),
        ("Record video", "Application", _config.RecordWindow, () => Record(true, true)),
    };

    /// <summary>Rebuilt after a language switch, so every caption follows Loc.Language.</summary>
    void BuildMenu()
    {
        _menu.Items.Clear();
        // Captions take the Settings rows' form, e.g. "Save – Region".
        foreach (var (action, source, _, run) in Actions())
        {
            if (action == "Record video" && source == "Full screen") _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(Loc.T(action) + " – " + Loc.T(source), null, (_, _) => run());
        }
        _stopItem = new(Loc.T("Stop recording"), null, (_, _) => StopRecording()) { Enabled = _recorder is not null };
        _menu.Items.Add(_stopItem);
        _menu.Items.Add(Toggle("System audio", _config.RecordSystemAudio, on => _config.RecordSystemAudio = on));
        _menu.Items.Add(Toggle("Microphone", _config.RecordMicrophone, on => _config.RecordMicrophone = on));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Loc.T("Set hotkeys…"), null, (_, _) => ShowSettings());
        var language = new ToolStripMenuItem(Loc.T("Language"));
        foreach (var name in Loc.Languages)
            language.DropDownItems.Add(new ToolStripMenuItem(name, null, (_, _) => SetLanguage(name)) { Checked = name == Loc.Language });
        _menu.Items.Add(language);
        _menu.Items.Add(Loc.T("About…"), null, (_, _) => { using var about = new AboutForm(); about.ShowDialog(); });
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Loc.T("Exit"), null, (_, _) => ExitThread());
    }

    /// <summary>A checkable item for a recording option, saved on each change.</summary>
    ToolStripMenuItem Toggle(string text, bool on, Action<bool> set)
    {
        var item = new ToolStripMenuItem(Loc.T(text)) { CheckOnClick = true, Checked = on };
        item.CheckedChanged += (_, _) =>
        {
            set(item.Checked);
            _config.Save();
        };
        return item;
    }

    /// <summary>Ids: 0 is the chooser, then the actions in the order of <see cref="Actions"/>.</summary>
    void RegisterHotkeys() =>
        _hotkeys.Register(Actions().Select(a => (a.Key, a.Run)).Prepend((_config.Chooser, () => _menu.Show(Cursor.Position))));

    void ShowSettings()
    {
        // Registered hotkeys would swallow the combinations the dialog's boxes are to catch.
        _hotkeys.Unregister();
        using (var form = new SettingsForm(_config))
        {
            if (form.ShowDialog() == DialogResult.OK)
            {
                _config = form.Result;
                _config.Save();
                BuildMenu();
            }
        }
        RegisterHotkeys();
    }

    void SetLanguage(string name)
    {
        Loc.Language = _config.Language = name;
        _config.Save();
        BuildMenu();
    }

    static void Shot(bool region, Action<Bitmap> use)
    {
        using var image = Take(region);
        if (image is not null) use(image);
    }

    /// <summary>The whole virtual screen, or the part dragged on the overlay; null when Esc cancels.</summary>
    static Bitmap? Take(bool region)
    {
        var screen = CaptureScreen();
        if (!region) return screen;
        using (screen)
        using (var overlay = new RegionOverlay(screen))
            return overlay.ShowDialog() == DialogResult.OK ? overlay.Crop() : null;
    }

    static Bitmap CaptureScreen()
    {
        var bounds = SystemInformation.VirtualScreen;
        var image = new Bitmap(bounds.Width, bounds.Height);
        using var g = Graphics.FromImage(image);
        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return image;
    }

    static void SaveImage(Bitmap image)
    {
        using var dialog = new SaveFileDialog { Filter = "PNG|*.png", DefaultExt = "png", FileName = $"Screenshot {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png" };
        if (dialog.ShowDialog() == DialogResult.OK) image.Save(dialog.FileName, ImageFormat.Png);
    }

    /// <summary>
    /// The clipboard gets a copy of its own: it may keep the object and render it only when asked
    /// (Mono does), while Shot disposes the original.
    /// </summary>
    static void CopyImage(Bitmap image) => Clipboard.SetImage(new Bitmap(image));

    static void PrintImage(Bitmap image)
    {
        using var document = new PrintDocument { DocumentName = AppName };
        document.PrintPage += (_, e) => DrawFitted(e.Graphics!, image, e.MarginBounds);
        using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
        if (dialog.ShowDialog() == DialogResult.OK) document.Print();
    }

    /// <summary>Draws the image as large as fits into the bounds, keeping its aspect, centred.</summary>
    internal static void DrawFitted(Graphics g, Image image, Rectangle bounds)
    {
        var scale = Math.Min((double)bounds.Width / image.Width, (double)bounds.Height / image.Height);
        int width = (int)(image.Width * scale), height = (int)(image.Height * scale);
        g.DrawImage(image, bounds.X + (bounds.Width - width) / 2, bounds.Y + (bounds.Height - height) / 2, width, height);
    }

    static void EditImage(Bitmap image)
    {
        var path = Path.Combine(Path.GetTempPath(), $"Screenshot {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
        image.Save(path, ImageFormat.Png);
        // As in AboutForm.Open, a failed launch (no editor for PNG files) is ignored.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "edit" }); } catch { }
    }

    /// <summary>
    /// Records the whole screen, a dragged region or a clicked window after the configured delay;
    /// while a recording runs, stops it instead.
    /// </summary>
    void Record(bool select, bool window)
    {
        if (_recorder is not null)
        {
            StopRecording();
            return;
        }
        var area = SystemInformation.VirtualScreen;
        if (select)
        {
            using (var screen = CaptureScreen())
            using (var overlay = new RegionOverlay(screen, window))
            {
                if (overlay.ShowDialog() != DialogResult.OK) return;
                area = overlay.Selection;
            }
            area.Offset(SystemInformation.VirtualScreen.Location);
        }
        var target = window ? RegionOverlay.WindowAt(area.Location) : IntPtr.Zero;

        After(_config.RecordDelaySeconds, () =>
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"Recording {DateTime.Now:yyyy-MM-dd HH-mm-ss}.avi");
            var audio = new AudioOptions(_config.RecordSystemAudio, _config.RecordMicrophone, (float)_config.MicGain);
            var recorder = window ? new ScreenRecorder(target, path, audio: audio) : new ScreenRecorder(area, path, audio: audio);
            // Kept only once started, so a Start that fails (e.g. a full disk) is not later shown as saved.
            recorder.Start();
            _recorder = recorder;
            _stopItem.Enabled = true;
            _recordTimer.Start();
        });
    }

    /// <summary>
    /// Runs the action on the UI thread after the delay, at once for 0. A one-shot timer, since
    /// Mono's message loop gives await no context to return to.
    /// </summary>
    static void After(int seconds, Action action)
    {
        if (seconds <= 0)
        {
            action();
            return;
        }
        var timer = new System.Windows.Forms.Timer { Interval = seconds * 1000 };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            action();
        };
        timer.Start();
    }

    /// <summary>Shows the recording time in the tray; finishes a recording that ended by itself (window closed, size limit).</summary>
    void ShowElapsed()
    {
        if (_recorder is null) return;
        if (!_recorder.IsRunning) StopRecording();
        else _tray.Text = $"{Loc.T("Recording")} {_recorder.Elapsed:mm\\:ss}";
    }

    /// <summary>Stop writes the AVI's sizes and index; the balloon names the file.</summary>
    void StopRecording()
    {
        if (_recorder is not { } recorder) return;
        _recorder = null;
        _recordTimer.Stop();
        recorder.Stop();
        _stopItem.Enabled = false;
        _tray.Text = AppName;
        _tray.ShowBalloonTip(5000, Loc.T("Recording saved"), recorder.FilePath, ToolTipIcon.Info);
    }

    protected override void ExitThreadCore()
    {
        Dispose();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopRecording();
            _recordTimer.Dispose();
            _hotkeys.Dispose();
            _tray.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
