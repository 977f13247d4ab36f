/*
 * Covers the still-image paths: copying a full-screen shot through the tray menu, cropping in the
 * region overlay, fitting an image onto a print page and handling hotkeys. Mouse input and window
 * messages are delivered by calling the protected handlers through reflection instead of through
 * real input.
 */
using System.Reflection;

namespace ExtendedSnippingTool.Tests;

public class ScreenshotTests : TempSettings
{
    [Fact]
    public void Copy_full_screen_from_the_menu_puts_an_image_on_the_clipboard()
    {
        using var tray = new TrayContext();
        // Clearing first means any image found afterwards can only come from the click.
        Clipboard.Clear();

        Item(tray, "Copy to clipboard – Full screen").PerformClick();

        // Mono's X11 clipboard offers the image but cannot hand its pixels back, so only its
        // presence is checked here.
        Assert.True(Clipboard.ContainsImage());
    }

    [Fact]
    public void Region_dragged_up_left_crops_the_pixels_between_both_points()
    {
        // Each pixel's red and green are its own coordinates.
        using var screen = new Bitmap(100, 80);
        for (var x = 0; x < 100; x++)
            for (var y = 0; y < 80; y++) screen.SetPixel(x, y, Color.FromArgb(x, y, 0));
        using var overlay = new RegionOverlay(screen);

        Raise(overlay, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 60, 40, 0));
        Raise(overlay, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 30, 20, 0));
        // The drag goes from (60, 40) up and left to (30, 20). The crop spans from the smaller
        // corner to the larger one, x 30 to 59 and y 20 to 39, so it is 30×20.
        Raise(overlay, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 30, 20, 0));
        using var crop = overlay.Crop();

        Assert.Equal(DialogResult.OK, overlay.DialogResult);
        Assert.Equal(new Size(30, 20), crop.Size);
        Assert.Equal(Color.FromArgb(30, 20, 0).ToArgb(), crop.GetPixel(0, 0).ToArgb());
        // The last crop pixel (29, 19) maps to screen pixel (59, 39), so the drag's start point
        // itself is left out.
        Assert.Equal(Color.FromArgb(59, 39, 0).ToArgb(), crop.GetPixel(29, 19).ToArgb());
    }

    [Fact]
    public void Print_page_fits_a_wide_image_into_the_margins_centred()
    {
        using var page = new Bitmap(300, 400);
        using var wide = new Bitmap(400, 100);
        using (var g = Graphics.FromImage(wide)) g.Clear(Color.Red);
        using (var g = Graphics.FromImage(page))
        {
            g.Clear(Color.White);
            TrayContext.DrawFitted(g, wide, new Rectangle(50, 50, 200, 300));
        }

        // 400×100 scaled to the margins' width 200 is 200×50, centred: y from 175 to 225.
        Assert.Equal(Color.Red.ToArgb(), page.GetPixel(55, 180).ToArgb());
        Assert.Equal(Color.Red.ToArgb(), page.GetPixel(245, 220).ToArgb());
        // Rows 170 and 230 lie just outside the red band from 175 to 225.
        Assert.Equal(Color.White.ToArgb(), page.GetPixel(150, 170).ToArgb());
        Assert.Equal(Color.White.ToArgb(), page.GetPixel(150, 230).ToArgb());
        // x = 45 is left of the margin, which starts at 50.
        Assert.Equal(Color.White.ToArgb(), page.GetPixel(45, 200).ToArgb());
    }

    [Fact]
    public void Hotkey_id_zero_opens_the_chooser_and_modifiers_map_to_Windows_flags()
    {
        using var tray = new TrayContext();
        // 0x0312 is WM_HOTKEY, and the zero WParam carries hotkey id 0.
        var message = Message.Create(IntPtr.Zero, 0x0312, IntPtr.Zero, IntPtr.Zero);

        typeof(HotkeyWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tray.Hotkeys, new object[] { message });

        Assert.True(tray.Menu.Visible);
        // The Windows flags are MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4 and MOD_WIN 8, combined with
        // OR.
        Assert.Equal(1 | 2 | 4 | 8, HotkeyWindow.Modifiers(new Hotkey { Ctrl = true, Alt = true, Shift = true, Win = true }));
        Assert.Equal(2 | 4, HotkeyWindow.Modifiers(new Hotkey { Ctrl = true, Shift = true }));
        Assert.Equal(1, HotkeyWindow.Modifiers(new Hotkey { Alt = true }));
    }
}
