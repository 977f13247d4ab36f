using System.Windows.Forms;
using Screenshot2File;

// Prints Screenshot2File's saved hotkey; given a key name (e.g. F9), saves it as the new key and
// prints the hotkey as loaded back.
var config = HotkeyConfig.Load();
Console.WriteLine(config.Describe());
if (args.Length > 0)
{
    var changed = config.Clone();
    changed.Key = (Keys)Enum.Parse(typeof(Keys), args[0], ignoreCase: true);
    changed.Save();
    Console.WriteLine(HotkeyConfig.Load().Describe());
}
