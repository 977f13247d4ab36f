/*
 * Stores a single hotkey in its own settings file, defaulting to Ctrl+Alt+P, as indented JSON in a
 * separate AppData subfolder. Load returns the stored hotkey as is, with no clamping or repair,
 * and falls back to defaults when the file is missing, unreadable or deserializes to null. Save
 * creates the folder and overwrites the file.
 */
using System.IO;
using System.Text.Json;

namespace Screenshot2File;

/// <summary>Gespeicherter Hotkey (eigene Settings-Datei).</summary>
public class HotkeyConfig
{
    public bool Ctrl { get; set; } = true;
    public bool Alt { get; set; } = true;
    public bool Shift { get; set; } = false;
    public bool Win { get; set; } = false;
    public System.Windows.Forms.Keys Key { get; set; } = System.Windows.Forms.Keys.P;   // Ctrl+Alt+P

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Screenshot2File");
    static string FilePath => Path.Combine(Dir, "settings.json");

    public static HotkeyConfig Load()
    {
        try { if (File.Exists(FilePath)) { var c = JsonSerializer.Deserialize<HotkeyConfig>(File.ReadAllText(FilePath)); if (c != null) return c; } }
        catch {}
        return new HotkeyConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public string Describe()
    {
        var parts = new List<string>();
        // Modifier names are fixed English words in the order Ctrl, Alt, Shift, Win, e.g. "Ctrl +
        // Alt + P" for the default.
        if (Ctrl) parts.Add("Ctrl"); if (Alt) parts.Add("Alt"); if (Shift) parts.Add("Shift"); if (Win) parts.Add("Win");
        parts.Add(Key.ToString());
        return string.Join(" + ", parts);
    }

    public HotkeyConfig Clone() => new HotkeyConfig { Ctrl = Ctrl, Alt = Alt, Shift = Shift, Win = Win, Key = Key };
}
