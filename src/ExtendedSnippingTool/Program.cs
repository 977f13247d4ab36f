namespace ExtendedSnippingTool;

static class Program
{
    /// <summary>Startet das Tray-Programm; es läuft, bis „Exit" im Menü gewählt wird.</summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayContext());
    }
}
