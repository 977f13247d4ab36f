/*
 * Checks the tray menu's language at start, the settings dialog's key capture, and the About
 * window's German title.
 */
using System.IO;

namespace ExtendedSnippingTool.Tests;

public class DialogTests : TempSettings
{
    [Fact]
    public void Start_loads_the_language_into_the_tray_menu()
    {
        File.WriteAllText(SettingsFile(), """{ "Language": "Deutsch" }""");

        using var tray = new TrayContext();

        Assert.Equal("Deutsch", Loc.Language);
        var captions = tray.Menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
        Assert.Contains("Tastenkürzel festlegen…", captions);
        Assert.Contains("Über…", captions);
        Assert.Contains("Beenden", captions);
    }

    [Fact]
    public void Settings_capture_lands_in_Result_only_and_ignores_lone_modifiers()
    {
        var current = new AppConfig();
        using var form = new SettingsForm(current);
        // The first TextBox among the form's controls is taken as the chooser's box.
        var chooserBox = form.Controls.OfType<TextBox>().First();

        // The second press is Alt alone (Keys.Menu is the Alt key). It must not replace the
        // combination captured first.
        Raise(chooserBox, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.K));
        Raise(chooserBox, "OnKeyDown", new KeyEventArgs(Keys.Alt | Keys.Menu));

        Assert.Equal("Ctrl + Shift + K", form.Result.Chooser.Describe());
        Assert.Equal("Ctrl + Shift + K", chooserBox.Text);
        // The AppConfig passed in keeps its default, so the dialog edits a copy held in Result.
        Assert.Equal("Ctrl + Alt + X", current.Chooser.Describe());
    }

    [Fact]
    public void About_title_is_German_without_the_ellipsis()
    {
        Loc.Language = "Deutsch";

        using var about = new AboutForm();

        Assert.Equal("Über", about.Text);
    }
}
