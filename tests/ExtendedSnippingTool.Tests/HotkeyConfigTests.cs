/*
 * Checks Screenshot2File's HotkeyConfig with temporary settings: its default, a saved clone, and
 * the fallback on a broken file.
 */
using System.IO;
using Screenshot2File;

namespace ExtendedSnippingTool.Tests;

public class HotkeyConfigTests : TempSettings
{
    [Fact]
    public void Defaults_round_trip_of_a_changed_clone_and_unreadable_file()
    {
        var original = HotkeyConfig.Load();
        Assert.Equal("Ctrl + Alt + P", original.Describe());

        var changed = original.Clone();
        changed.Shift = true;
        changed.Key = Keys.F9;
        changed.Save();
        Assert.Equal("Ctrl + Alt + Shift + F9", HotkeyConfig.Load().Describe());
        // The original still describes the default after the clone was changed and saved, so Clone
        // returns an independent copy.
        Assert.Equal("Ctrl + Alt + P", original.Describe());

        // An unreadable file makes Load return the default again instead of failing.
        File.WriteAllText(SettingsFile("Screenshot2File"), "{ broken");
        Assert.Equal("Ctrl + Alt + P", HotkeyConfig.Load().Describe());
    }
}
