namespace ExtendedSnippingTool;

/// <summary>Das Tray-Programm: Symbol mit Menü, Einstellungen und Sprache.</summary>
internal sealed class TrayContext : ApplicationContext
{
    const string AppName = "Extended Snipping Tool";

    readonly ContextMenuStrip _menu = new();
    readonly NotifyIcon _tray;
    AppConfig _config;

    public TrayContext()
    {
        _config = AppConfig.Load();
        Loc.Language = _config.Language;
        BuildMenu();
        _tray = new() { Icon = SystemIcons.Application, Text = AppName, ContextMenuStrip = _menu, Visible = true };
    }

    internal ContextMenuStrip Menu => _menu;

    /// <summary>Rebuilt after a language switch, so every caption follows Loc.Language.</summary>
    void BuildMenu()
    {
        _menu.Items.Clear();
        _menu.Items.Add(Loc.T("Set hotkeys…"), null, (_, _) => ShowSettings());
        var language = new ToolStripMenuItem(Loc.T("Language"));
        foreach (var name in Loc.Languages)
            language.DropDownItems.Add(new ToolStripMenuItem(name, null, (_, _) => SetLanguage(name)) { Checked = name == Loc.Language });
        _menu.Items.Add(language);
        _menu.Items.Add(Loc.T("About…"), null, (_, _) => { using var about = new AboutForm(); about.ShowDialog(); });
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Loc.T("Exit"), null, (_, _) => ExitThread());
    }

    void ShowSettings()
    {
        using var form = new SettingsForm(_config);
        if (form.ShowDialog() != DialogResult.OK) return;
        _config = form.Result;
        _config.Save();
    }

    void SetLanguage(string name)
    {
        Loc.Language = _config.Language = name;
        _config.Save();
        BuildMenu();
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
            _tray.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
