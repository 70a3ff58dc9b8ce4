/*
 * Paints a scan result as a grid of coloured squares with a legend and statistics panel on the
 * right. Show stores the scan and invalidates, so every repaint reads the stored result. Each
 * square covers a run of cells and takes the highest byte in that run, with values above 6 clamped
 * to the last colour.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DiskProbe;

// A grid of blocks. One colour per block, worst outcome wins.
internal sealed class BlockMapControl : CardControl
{
    /// <summary>
    /// Stays null until Show is called; painting then shows a prompt and a legend with zero counts.
    /// </summary>
    private ScanResult? _scan;

    public void Show(ScanResult scan) { _scan = scan; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(Palette.Dark);
        // The factor k scales sizes laid out at 96 DPI: at 144 DPI it is 1.5, so the margin
        // becomes 18.
        float k = g.DpiY / 96f, margin = 12 * k, legW = 214 * k;

        DrawLegend(g, new RectangleF(Width - margin - legW, margin, legW, Height - 2 * margin), k);

        // The grid width leaves out three margins: left, between grid and legend, and right.
        var area = new RectangleF(margin, margin, Width - 3 * margin - legW, Height - 2 * margin);
        if (area.Width < 20 || area.Height < 20) return;

        var cells = _scan?.Cells;
        if (cells is null || cells.Length == 0)
        {
            using var dim = new SolidBrush(Palette.OnDarkMuted);
            var m = g.MeasureString("Start the block test to map the surface.", Font);
            g.DrawString("Start the block test to map the surface.", Font, dim,
                area.X + (area.Width - m.Width) / 2, area.Y + (area.Height - m.Height) / 2);
            return;
        }

        int n = cells.Length, cell = Math.Max(4, (int)Math.Round(9 * k));
        int cols = Math.Max(1, (int)(area.Width / cell)), rows = Math.Max(1, (int)(area.Height / cell));
        int shown = cols * rows;

        // With fewer cells than squares, one cell per square is drawn, e.g. a 400x200 area with 50
        // cells at k=1 gives sqrt(1600)=40, capped at 22.
        if (shown > n)                               // fit the array by making the blocks larger
        {
            cell = (int)Math.Min(22 * k, Math.Sqrt(area.Width * area.Height / n));
            while (cell > 2 && (int)(area.Width / cell) * (int)(area.Height / cell) < n) cell--;
            cell = Math.Max(2, cell);
            cols = Math.Max(1, (int)(area.Width / cell));
            shown = n;
        }
        // A one-pixel gap separates squares only when they are at least 5 pixels wide.
        int gap = cell >= 5 ? 1 : 0;
        var brushes = Palette.Cells.Select(c => new SolidBrush(c)).ToArray();

        for (int i = 0; i < shown; i++)
        {
            // The long cast keeps i*n from overflowing; e.g. n=1000 and shown=300 give square 1
            // the cells 3 to 5.
            int from = (int)((long)i * n / shown), to = Math.Max(from + 1, (int)((long)(i + 1) * n / shown));
            byte worst = 0;
            for (int j = from; j < to && j < n; j++) if (cells[j] > worst) worst = cells[j];

            float y = area.Y + (i / cols) * cell;
            // Rows past the bottom edge are dropped, which can happen when shrinking stops at 2
            // pixels.
            if (y + cell > area.Bottom + 1) break;
            g.FillRectangle(brushes[Math.Min(worst, (byte)6)],
                            area.X + (i % cols) * cell, y, cell - gap, cell - gap);
        }
        foreach (var b in brushes) b.Dispose();
    }

    private void DrawLegend(Graphics g, RectangleF r, float k)
    {
        using var ink   = new SolidBrush(Palette.OnDark);
        using var muted = new SolidBrush(Palette.OnDarkMuted);
        using var small = new Font("Segoe UI", 9.75f);
        using var bold  = new Font("Segoe UI", 10f, FontStyle.Bold);

        float y = r.Y;
        g.DrawString("RESPONSE PER 1 MB BLOCK", small, muted, r.X, y);
        y += g.MeasureString("X", small).Height + 6 * k;
        // Rows are at least 22 scaled pixels high, or the font height plus padding if that is
        // taller.
        float box = 12 * k, row = Math.Max(22 * k, Font.GetHeight(g) + 6 * k);

        // Each call advances the shared y by one row.
        void Row(Color colour, string label, long count, bool alarm)
        {
            using (var b = new SolidBrush(colour)) g.FillRectangle(b, r.X, y + (row - box) / 2, box, box);
            g.DrawString(label, Font, ink, r.X + box + 8 * k, y + (row - Font.GetHeight(g)) / 2);
            string n = count.ToString("N0"); var s = g.MeasureString(n, bold);
            // Alarm rows turn their count red only when it is above zero.
            using var cb = new SolidBrush(alarm && count > 0 ? Color.FromArgb(240, 120, 100) : Palette.OnDark);
            g.DrawString(n, bold, cb, r.Right - s.Width, y + (row - s.Height) / 2);
            y += row;
        }

        // Buckets 0 to 4 use colours 1 to 5; only the last bucket is an alarm row.
        for (int b = 0; b <= 4; b++) Row(Palette.Cells[b + 1], ScanResult.BucketLabel(b), _scan?.Buckets[b] ?? 0, b == 4);
        Row(Palette.Cells[6], "Unreadable", _scan?.Errors ?? 0, true);

        if (_scan is null) return;
        y += 10 * k;

        void Line(string label, string value)
        {
            // Lines that would run past the legend's bottom edge are skipped.
            if (y + row > r.Bottom) return;
            g.DrawString(label, small, muted, r.X, y + 2 * k);
            var s = g.MeasureString(value, Font);
            g.DrawString(value, Font, ink, r.Right - s.Width, y);
            y += row - 2 * k;
        }

        Line("Blocks read", $"{_scan.BlocksDone:N0} / {_scan.BlocksTotal:N0}");
        Line("Mode", _scan.Quick ? "quick (sampled)" : "full surface");
        Line("Elapsed", Fmt.Duration(_scan.Seconds));
        if (_scan.Temp.Last is { } t)
            Line("Temperature", _scan.Temp.Max is { } max && max > t ? $"{t} °C (max {max})" : $"{t} °C");
        // Remaining time is seconds per finished block times blocks left: 100 s for 200 of 800
        // blocks gives 300 s.
        if (_scan.BlocksDone > 0 && !_scan.Completed && _scan.BlocksDone < _scan.BlocksTotal)
            Line("Remaining", Fmt.Duration(_scan.Seconds / _scan.BlocksDone * (_scan.BlocksTotal - _scan.BlocksDone)));
    }
}
