using System.Runtime.InteropServices;

namespace ExtendedSnippingTool;

/// <summary>Unsichtbares Fenster: registriert die globalen Hotkeys und verteilt WM_HOTKEY an ihre Aktionen.</summary>
internal sealed class HotkeyWindow : NativeWindow, IDisposable
{
    const int WM_HOTKEY = 0x0312;
    const int MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;

    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, int modifiers, int vk);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>A hotkey's id is its index here.</summary>
    readonly List<Action> _actions = new();

    // Mono needs a caption, even for a window that is never shown.
    public HotkeyWindow() => CreateHandle(new() { Caption = "" });

    /// <summary>
    /// Replaces the registered set. A combination that another program already holds stays
    /// unregistered; its menu item still works.
    /// </summary>
    public void Register(IEnumerable<(Hotkey Key, Action Run)> hotkeys)
    {
        Unregister();
        foreach (var (key, run) in hotkeys)
        {
            RegisterHotKey(Handle, _actions.Count, Modifiers(key), (int)key.Key);
            _actions.Add(run);
        }
    }

    public void Unregister()
    {
        for (var id = 0; id < _actions.Count; id++) UnregisterHotKey(Handle, id);
        _actions.Clear();
    }

    internal static int Modifiers(Hotkey key) =>
        (key.Alt ? MOD_ALT : 0) | (key.Ctrl ? MOD_CONTROL : 0) | (key.Shift ? MOD_SHIFT : 0) | (key.Win ? MOD_WIN : 0);

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY && (int)m.WParam < _actions.Count) _actions[(int)m.WParam]();
        else base.WndProc(ref m);
    }

    public void Dispose()
    {
        Unregister();
        // Mono's DestroyHandle takes every window for a control's and throws on this one; there the
        // hidden window goes with the process.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyHandle();
    }
}
