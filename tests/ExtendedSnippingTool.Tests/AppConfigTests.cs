/*
 * Checks AppConfig.Load against a crafted file, a broken file and a saved config, and checks
 * Hotkey.Describe under German. Each test writes to the settings file that TempSettings provides.
 */
using System.IO;

namespace ExtendedSnippingTool.Tests;

public class AppConfigTests : TempSettings
{
    [Fact]
    public void Load_repairs_and_clamps_a_crafted_file()
    {
        // Every value is out of place: a delay above the cap, a zero gain, a null hotkey and a
        // blank language.
        File.WriteAllText(SettingsFile(), """{ "RecordDelaySeconds": 90, "MicGain": 0, "Print": null, "Language": " " }""");

        var config = AppConfig.Load();

        Assert.Equal(60, config.RecordDelaySeconds);
        Assert.Equal(6.0, config.MicGain);
        Assert.Equal("Ctrl + Shift + D", config.Print.Describe());
        Assert.Equal("English", config.Language);
    }

    [Fact]
    public void Load_of_a_broken_file_gives_all_defaults()
    {
        // Load must fall back to the defaults on unparseable JSON instead of throwing.
        File.WriteAllText(SettingsFile(), "{ not json");

        var config = AppConfig.Load();

        Assert.Equal(5, config.RecordDelaySeconds);
        Assert.Equal("Ctrl + Alt + X", config.Chooser.Describe());
    }

    [Fact]
    public void Save_then_Load_keeps_every_value()
    {
        // Every value differs from its default (the delay default is 5, as the broken-file test
        // shows). A round trip that silently lost the file would therefore fail.
        var config = new AppConfig { RecordDelaySeconds = 7, RecordMicrophone = true, MicGain = 2.5, Language = "Deutsch" };
        config.RecordWindow.Key = Keys.F9;

        config.Save();
        var loaded = AppConfig.Load();

        Assert.Equal((7, true, 2.5, "Deutsch", Keys.F9),
            (loaded.RecordDelaySeconds, loaded.RecordMicrophone, loaded.MicGain, loaded.Language, loaded.RecordWindow.Key));
    }

    [Fact]
    public void Describe_speaks_German_when_Loc_does()
    {
        Loc.Language = "Deutsch";

        Assert.Equal("Strg + Umschalt + Entf", new Hotkey { Ctrl = true, Shift = true, Key = Keys.Delete }.Describe());
    }
}
