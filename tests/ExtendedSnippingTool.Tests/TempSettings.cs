using System.IO;
using System.Reflection;

// Forms, the clipboard and the settings folder are shared by the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtendedSnippingTool.Tests;

/// <summary>
/// Points Mono's ApplicationData (XDG_CONFIG_HOME) at a fresh folder for each test, so no test
/// touches the user's own settings file.
/// </summary>
public abstract class TempSettings : IDisposable
{
    protected readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "est-tests-" + Path.GetRandomFileName());
    protected readonly string Videos;

    protected TempSettings()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // Mono's MyVideos follows XDG_VIDEOS_DIR in the user-dirs.dirs there, so recordings stay in it too.
        Videos = Path.Combine(ConfigHome, "Videos");
        File.WriteAllText(Path.Combine(ConfigHome, "user-dirs.dirs"), $"XDG_VIDEOS_DIR=\"{Videos}\"\n");
        Loc.Language = "English";
    }

    protected string SettingsFile(string app = "ExtendedSnippingTool")
    {
        Directory.CreateDirectory(Path.Combine(ConfigHome, app));
        return Path.Combine(ConfigHome, app, "settings.json");
    }

    /// <summary>The tray menu's item with this caption.</summary>
    private protected static ToolStripItem Item(TrayContext tray, string text) => tray.Menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text);

    /// <summary>Calls a protected On… event method, as WinForms does for real input.</summary>
    protected static void Raise(object target, string method, EventArgs e) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, new object[] { e });

    public virtual void Dispose()
    {
        Loc.Language = "English";
        Directory.Delete(ConfigHome, true);
    }
}
