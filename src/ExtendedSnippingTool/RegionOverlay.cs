using System.Runtime.InteropServices;

namespace ExtendedSnippingTool;

/// <summary>
/// Randloses Overlay über dem ganzen Bildschirm mit einem eingefrorenen Screenshot: ein Rechteck
/// aufziehen (Bereich) oder ein Fenster anklicken (Fenstermodus); Esc bricht ab.
/// </summary>
internal sealed class RegionOverlay : Form
{
    const int GA_ROOT = 2;

    [DllImport("user32.dll")]
    static extern IntPtr WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    static extern IntPtr GetAncestor(IntPtr hWnd, int flags);

    readonly Bitmap _screen;
    Point? _start;

    public RegionOverlay(Bitmap screen, bool pickWindow = false)
    {
        _screen = screen;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = SystemInformation.VirtualScreen;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Cursor = pickWindow ? Cursors.Hand : Cursors.Cross;

        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
        MouseDown += (_, e) => _start = e.Location;
        MouseMove += (_, e) =>
        {
            if (_start is not { } start || pickWindow) return;
            Selection = Rectangle.Intersect(Span(start, e.Location), new(Point.Empty, _screen.Size));
            Invalidate();
        };
        MouseUp += (_, e) =>
        {
            // A click without a drag selects no region; the overlay stays for the next try.
            if (pickWindow) Selection = new(e.Location, Size.Empty);
            else if (Selection.Width < 1 || Selection.Height < 1) { _start = null; return; }
            DialogResult = DialogResult.OK;
        };
    }

    /// <summary>
    /// The dragged rectangle in the screenshot's pixels (the virtual screen's top left is 0,0);
    /// in window mode the clicked point, with no size.
    /// </summary>
    public Rectangle Selection { get; private set; }

    /// <summary>The selected part of the frozen screenshot.</summary>
    public Bitmap Crop() => _screen.Clone(Selection, _screen.PixelFormat);

    /// <summary>
    /// The top-level window at a screen point. Called once the overlay is closed, so that it is
    /// not the overlay itself: DoEvents first lets the closing reach the screen.
    /// </summary>
    public static IntPtr WindowAt(Point point)
    {
        Application.DoEvents();
        return GetAncestor(WindowFromPoint(point), GA_ROOT);
    }

    /// <summary>A drag may go in any direction, e.g. from bottom right to top left.</summary>
    static Rectangle Span(Point a, Point b) =>
        Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    protected override void OnPaint(PaintEventArgs e)
    {
        // The screen is dimmed; the selection shows in its own brightness with a red frame.
        e.Graphics.DrawImage(_screen, 0, 0, _screen.Width, _screen.Height);
        using var shade = new SolidBrush(Color.FromArgb(110, Color.Black));
        e.Graphics.FillRectangle(shade, ClientRectangle);
        if (Selection.Width > 0 && Selection.Height > 0)
        {
            e.Graphics.DrawImage(_screen, Selection, Selection, GraphicsUnit.Pixel);
            e.Graphics.DrawRectangle(Pens.Red, Selection);
        }
    }
}
