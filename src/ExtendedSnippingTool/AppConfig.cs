/*
 * Holds the user settings. Hotkey is a set of modifiers plus one key. AppConfig groups twelve such
 * hotkeys with the recording and language options and persists them as indented JSON in a per-user
 * roaming AppData folder. Load deserializes the file, restores null hotkeys with the same defaults
 * the property initializers use, clamps delay and gain, and falls back to a fresh default instance
 * on any failure. Save writes the whole object back. Clone returns a copy whose hotkeys are cloned
 * too, so editing the copy leaves the original untouched.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace ExtendedSnippingTool;

/// <summary>Ein konfigurierbarer Hotkey (Modifier + Taste).</summary>
public class Hotkey
{
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
    public bool Win { get; set; }
    public Keys Key { get; set; }

    /// <summary>Lesbare Darstellung, z. B. „Ctrl + Shift + F".</summary>
    public string Describe()
    {
        // Modifiers are always listed in the fixed order Ctrl, Alt, Shift, Win, then the key, each
        // passed through Loc.T. With Ctrl, Shift and Keys.F, and untranslated names, the result is
        // "Ctrl + Shift + F".
        var parts = new List<string>();
        if (Ctrl) parts.Add(Loc.T("Ctrl"));
        if (Alt) parts.Add(Loc.T("Alt"));
        if (Shift) parts.Add(Loc.T("Shift"));
        if (Win) parts.Add(Loc.T("Win"));
        // The key name is the Keys enum name, so a digit key appears as "D5" unless Loc.T maps it
        // to something else.
        parts.Add(Loc.T(Key.ToString()));
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// All five fields are value types, so the copy shares nothing with the original.
    /// </summary>
    public Hotkey Clone() => new Hotkey { Ctrl = Ctrl, Alt = Alt, Shift = Shift, Win = Win, Key = Key };
}

/// <summary>Persistierte Einstellungen (Hotkeys, Recording-Optionen, Sprache).</summary>
public class AppConfig
{
    /// <summary>
    /// Each letter is used twice: Ctrl+Shift for the whole-screen variant and Ctrl+Alt for the
    /// region variant. Chooser and RecordWindow use their own letters.
    /// </summary>
    public Hotkey FullScreen { get; set; } = new Hotkey { Ctrl = true, Shift = true, Key = Keys.F };
    public Hotkey Region { get; set; } = new Hotkey { Ctrl = true, Alt = true, Key = Keys.F };
    public Hotkey Clipboard { get; set; } = new Hotkey { Ctrl = true, Shift = true, Key = Keys.L };
    public Hotkey ClipboardRegion { get; set; } = new Hotkey { Ctrl = true, Alt = true, Key = Keys.L };
    public Hotkey Print { get; set; } = new Hotkey { Ctrl = true, Shift = true, Key = Keys.D };      // Ctrl+Shift+D
    public Hotkey PrintRegion { get; set; } = new Hotkey { Ctrl = true, Alt = true, Key = Keys.D };   // Ctrl+Alt+D
    public Hotkey Chooser { get; set; } = new Hotkey { Ctrl = true, Alt = true, Key = Keys.X };       // Ctrl+Alt+X
    public Hotkey Snip { get; set; } = new Hotkey { Ctrl = true, Shift = true, Key = Keys.O };          // Ctrl+Shift+O
    public Hotkey SnipRegion { get; set; } = new Hotkey { Ctrl = true, Alt = true, Key = Keys.O };        // Ctrl+Alt+O
    public Hotkey RecordFull { get; set; } = new Hotkey { Ctrl = true, Shift = true, Key = Keys.V };   // Ctrl+Shift+V
    public Hotkey RecordRegion { get; set; } = new Hotkey { Ctrl = true, Alt = true, Key = Keys.V };     // Ctrl+Alt+V
    public Hotkey RecordWindow { get; set; } = new Hotkey { Ctrl = true, Alt = true, Key = Keys.A };     // Ctrl+Alt+A → Fensteraufnahme

    /// <summary>
    /// Seconds before recording starts; Load clamps stored values to 0–60.
    /// </summary>
    public int RecordDelaySeconds { get; set; } = 5;
    public bool RecordSystemAudio { get; set; }
    public bool RecordMicrophone { get; set; }
    /// <summary>Standard-Lautstärke der Mikrofon-Aufnahme (1.0 = unverändert, bis 20× verstärken für leisere Mikros).</summary>
    public double MicGain { get; set; } = 6.0;
    /// <summary>Oberflächensprache (Standard: „English").</summary>
    public string Language { get; set; } = "English";

    /// <summary>
    /// Both paths are recomputed on every access and point into the current user's roaming AppData.
    /// </summary>
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExtendedSnippingTool");
    static string FilePath => Path.Combine(Dir, "settings.json");

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A property absent from the JSON keeps its initializer value. An explicit null in
                // the file would leave null, which the ??= lines below repair. Deserialize returns
                // null for a file containing just null, hence the check.
                var c = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath));
                if (c != null)
                {
                    // Default-Hotkeys ergänzen, falls diese Version neue kennt (alte Settings)
                    c.FullScreen ??= new Hotkey { Ctrl = true, Shift = true, Key = Keys.F };
                    c.Region ??= new Hotkey { Ctrl = true, Alt = true, Key = Keys.F };
                    c.Clipboard ??= new Hotkey { Ctrl = true, Shift = true, Key = Keys.L };
                    c.ClipboardRegion ??= new Hotkey { Ctrl = true, Alt = true, Key = Keys.L };
                    c.Print ??= new Hotkey { Ctrl = true, Shift = true, Key = Keys.D };
                    c.PrintRegion ??= new Hotkey { Ctrl = true, Alt = true, Key = Keys.D };
                    c.Chooser ??= new Hotkey { Ctrl = true, Alt = true, Key = Keys.X };
                    c.Snip ??= new Hotkey { Ctrl = true, Shift = true, Key = Keys.O };
                    c.SnipRegion ??= new Hotkey { Ctrl = true, Alt = true, Key = Keys.O };
                    c.RecordFull ??= new Hotkey { Ctrl = true, Shift = true, Key = Keys.V };
                    c.RecordRegion ??= new Hotkey { Ctrl = true, Alt = true, Key = Keys.V };
                    c.RecordWindow ??= new Hotkey { Ctrl = true, Alt = true, Key = Keys.A };
                    // Out-of-range delays are pulled into bounds, e.g. 90 becomes 60 and -3
                    // becomes 0.
                    c.RecordDelaySeconds = Math.Clamp(c.RecordDelaySeconds, 0, 60);
                    // Zero or negative gain first becomes the 6.0 default, then the value is
                    // clamped to 1–20: 0.5 becomes 1.0, 35 becomes 20, 0 becomes 6.0.
                    c.MicGain = Math.Clamp(c.MicGain <= 0 ? 6.0 : c.MicGain, 1.0, 20.0);
                    if (string.IsNullOrWhiteSpace(c.Language)) c.Language = "English";
                    return c;
                }
            }
        }
        catch { }
        // Reached when the file is missing, unreadable, malformed or deserializes to null. The
        // defaults are returned without writing them back to disk.
        return new AppConfig();
    }

    public void Save()
    {
        // CreateDirectory does nothing if the folder already exists. Unlike Load, I/O errors here
        // propagate to the caller.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Deep copy used for editing settings, e.g. so a dialog can work on a copy and discard it.
    /// </summary>
    public AppConfig Clone() => new AppConfig
    {
        FullScreen = FullScreen.Clone(),
        Region = Region.Clone(),
        Clipboard = Clipboard.Clone(),
        ClipboardRegion = ClipboardRegion.Clone(),
        Print = Print.Clone(),
        PrintRegion = PrintRegion.Clone(),
        Chooser = Chooser.Clone(),
        Snip = Snip.Clone(),
        SnipRegion = SnipRegion.Clone(),
        RecordFull = RecordFull.Clone(),
        RecordRegion = RecordRegion.Clone(),
        RecordWindow = RecordWindow.Clone(),
        RecordDelaySeconds = RecordDelaySeconds,
        RecordSystemAudio = RecordSystemAudio,
        RecordMicrophone = RecordMicrophone,
        MicGain = MicGain,
        Language = Language,
    };
}
