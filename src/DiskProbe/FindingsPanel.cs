using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DiskProbe;

// The findings behind the verdict, beside the SMART table: one mark in the colour of each
// finding's level, the text wrapped to the card, and where the SMART data came from.
internal sealed class FindingsPanel : CardControl
{
    private HealthReport? _health;
    private string _source = "";

    public void Show(HealthReport? health, string smartSource)
    {
        _health = health; _source = smartSource;
        // The panel is drawn, so its text is what it says, for screen readers.
        Text = health is null ? "" : string.Join("\r\n", health.Findings.Select(f => f.Text))
             + (smartSource.Length > 0 ? "\r\nSMART data: " + smartSource : "");
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(Palette.Dark);
        if (_health is null) return;
        float k = g.DpiY / 96f, pad = 12 * k, mark = 9 * k, indent = mark + 9 * k;
        using var ink   = new SolidBrush(Palette.OnDark);
        using var muted = new SolidBrush(Palette.OnDarkMuted);
        using var small = new Font("Segoe UI", 9.75f);
        float width = Math.Max(1, Width - 2 * pad - indent), y = pad;

        g.DrawString("FINDINGS", small, muted, pad, y);
        y += small.GetHeight(g) + 8 * k;
        float line = Font.GetHeight(g);
        foreach (var f in _health.Findings)
        {
            using (var b = new SolidBrush(Palette.Of(f.Level))) g.FillEllipse(b, pad, y + (line - mark) / 2, mark, mark);
            var size = g.MeasureString(f.Text, Font, (int)width);
            g.DrawString(f.Text, Font, ink, new RectangleF(pad + indent, y, width, size.Height + 1));
            y += size.Height + 8 * k;
        }
        if (_source.Length == 0) return;
        y += 4 * k;
        g.DrawString("SMART data: " + _source, small, muted, new RectangleF(pad, y, Width - 2 * pad, Height - y));
    }
}
