/*
 * Translates interface text. The English text is its own key. T returns the German entry only when
 * Language is exactly "Deutsch" and the table has that key; in every other case it returns the
 * text unchanged. TrayContext sets Language from the loaded config, calls T for every menu caption
 * and rebuilds the menu after a switch. Key names reach the table through Hotkey.Describe, so
 * "Ctrl + Shift + Delete" comes out as "Strg + Umschalt + Entf".
 */
namespace ExtendedSnippingTool;

/// <summary>Oberflächentexte: der englische Text ist der Schlüssel, „Deutsch" schlägt ihn in der Tabelle nach.</summary>
public static class Loc
{
    /// <summary>
    /// These names fill the tray's Language submenu, and the chosen one is stored as Loc.Language.
    /// T compares only against "Deutsch", so "English" or any other name leaves text untranslated.
    /// </summary>
    public static readonly string[] Languages = { "English", "Deutsch" };

    /// <summary>Aktuelle Sprache, aus <see cref="AppConfig.Language"/> gesetzt.</summary>
    public static string Language { get; set; } = "English";

    /// <summary>
    /// Keys must match the caller's text exactly. "About…" and "Set hotkeys…" use the single
    /// ellipsis character and are separate entries from any plain forms. Keys members that share a
    /// value have one entry per name, because ToString may give either name: Return/Enter,
    /// Prior/PageUp, Next/PageDown, Snapshot/PrintScreen and Capital/CapsLock.
    /// </summary>
    static readonly Dictionary<string, string> German = new()
    {
        // Menu and dialogs
        ["About…"] = "Über…",
        ["Contact"] = "Kontakt",
        ["Close"] = "Schließen",
        ["Set hotkeys"] = "Tastenkürzel festlegen",
        ["Set hotkeys…"] = "Tastenkürzel festlegen…",
        ["Click into a field and press the desired combination (with Ctrl / Alt / Shift)."] =
            "In ein Feld klicken und die gewünschte Kombination drücken (mit Strg / Alt / Umschalt).",
        ["Choose action"] = "Aktion wählen",
        ["Save"] = "Speichern",
        ["Copy to clipboard"] = "In die Zwischenablage kopieren",
        ["Print"] = "Drucken",
        ["Edit"] = "Bearbeiten",
        ["Record video"] = "Video aufnehmen",
        ["Full screen"] = "Vollbild",
        ["Region"] = "Bereich",
        ["Application"] = "Anwendung",
        ["Delay before recording (seconds):"] = "Verzögerung vor der Aufnahme (Sekunden):",
        ["Microphone gain:"] = "Mikrofon-Verstärkung:",
        ["Cancel"] = "Abbrechen",
        ["Stop recording"] = "Aufnahme beenden",
        ["Recording"] = "Aufnahme",
        ["Recording saved"] = "Aufnahme gespeichert",
        ["System audio"] = "Systemton",
        ["Microphone"] = "Mikrofon",
        ["Language"] = "Sprache",
        ["Exit"] = "Beenden",
        // Key names as Hotkey.Describe passes them (Keys.ToString())
        ["Ctrl"] = "Strg",
        ["Shift"] = "Umschalt",
        ["Space"] = "Leertaste",
        ["Return"] = "Eingabe",
        ["Enter"] = "Eingabe",
        ["Escape"] = "Esc",
        ["Back"] = "Rücktaste",
        ["Delete"] = "Entf",
        ["Insert"] = "Einfg",
        ["Home"] = "Pos1",
        ["End"] = "Ende",
        ["PageUp"] = "Bild auf",
        ["Prior"] = "Bild auf",
        ["PageDown"] = "Bild ab",
        ["Next"] = "Bild ab",
        ["Left"] = "Links",
        ["Right"] = "Rechts",
        ["Up"] = "Oben",
        ["Down"] = "Unten",
        ["PrintScreen"] = "Druck",
        ["Snapshot"] = "Druck",
        ["Scroll"] = "Rollen",
        ["Capital"] = "Feststelltaste",
        ["CapsLock"] = "Feststelltaste",
        ["None"] = "Keine",
    };

    /// <summary>Der Text in der aktuellen Sprache; ohne Übersetzung bleibt er, wie er ist.</summary>
    public static string T(string text) => Language == "Deutsch" && German.TryGetValue(text, out var de) ? de : text;
}
