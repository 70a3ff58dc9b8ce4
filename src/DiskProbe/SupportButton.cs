using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DiskProbe;

// The coffee button at the right of the toolbar: a cup, with or without its caption, that
// opens the support page.
internal sealed class SupportButton : Control
{
    // The address on the help's link.
    public const string Page = "https://support.example/coffee";

    private static readonly Color Hot = Color.FromArgb(48, 52, 60);
    private bool _showCaption = true, _hot;

    public SupportButton()
    {
        // Everything is drawn here; double buffering keeps the hover repaint from flickering, and
        // ResizeRedraw matters because the cup's size follows Height.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        Text = "Buy me a coffee";
        Cursor = Cursors.Hand;
    }

    public bool ShowCaption { get => _showCaption; set { _showCaption = value; Invalidate(); } }

    // The cup's square, and the caption after it when it is shown.
    public int PreferredWidth
    {
        get
        {
            // Width scales with the screen DPI. At 144 dpi k = 1.5, so the cup's square is 60 px,
            // and the caption adds its measured width plus a 12 px gap.
            using var g = CreateGraphics();
            float k = g.DpiY / 96f;
            return (int)(40 * k + (_showCaption ? g.MeasureString(Text, Font).Width + 8 * k : 0));
        }
    }

    // The browser gets the page; where it cannot be started, the address is shown instead,
    // so it can still be typed.
    public static void OpenPage(IWin32Window owner)
    {
        // UseShellExecute hands the address to the shell to open in the browser; without it,
        // Process.Start would try to run the address as a program file.
        try { Process.Start(new ProcessStartInfo(Page) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(owner, "Could not open " + Page + ".\r\n\r\n" + ex.Message, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        OpenPage(FindForm());
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(_hot ? Hot : Palette.Dark);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The cup is at most 24 px at 96 dpi and is centred on 20*k, inside the first 40*k px. For
        // example, Height 30 at 96 dpi gives s = min(21.6, 24) = 21.6.
        float k = g.DpiY / 96f, s = Math.Min(Height * 0.72f, 24 * k), x = 20 * k - s / 2, y = (Height - s) / 2;

        // Steam, a cup with its handle, and the saucer.
        using (var steam = new Pen(Palette.OnDarkMuted, 1.5f * k))
            for (int i = 0; i < 2; i++)
            {
                float sx = x + (0.22f + 0.24f * i) * s;
                g.DrawBezier(steam, sx, y + 0.3f * s, sx - 0.1f * s, y + 0.2f * s, sx + 0.1f * s, y + 0.1f * s, sx, y);
            }
        using (var cup = new SolidBrush(Palette.Cells[4]))
            g.FillPolygon(cup, new[] { new PointF(x, y + 0.38f * s), new PointF(x + 0.7f * s, y + 0.38f * s),
                                       new PointF(x + 0.6f * s, y + 0.92f * s), new PointF(x + 0.1f * s, y + 0.92f * s) });
        using (var handle = new Pen(Palette.Cells[4], 2 * k))
            g.DrawArc(handle, x + 0.52f * s, y + 0.46f * s, 0.34f * s, 0.28f * s, -90, 180);
        using (var saucer = new Pen(Palette.OnDark, 1.5f * k))
            g.DrawLine(saucer, x - 0.08f * s, y + s, x + 0.78f * s, y + s);

        if (!_showCaption) return;
        using var ink = new SolidBrush(Palette.OnDark);
        // Font.GetHeight(g) uses this Graphics' DPI, so the caption sits vertically centred at any
        // scaling.
        g.DrawString(Text, Font, ink, 38 * k, (Height - Font.GetHeight(g)) / 2);
    }
}
