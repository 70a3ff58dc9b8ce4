using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DiskProbe;

// A chart across the drive, from the first sector (left) to the last (right): one line scaled to
// its largest value, optional dots on an axis of their own in ms, and the temperature in orange
// on a degree axis of its own.
internal sealed class PlotControl : CardControl
{
    private static readonly Color Series = Color.FromArgb(57, 135, 229), Dots = Color.FromArgb(196, 160, 240),
        Grid = Palette.Cells[0], Temp = Palette.Cells[4];

    private string _title = "", _head = "";
    private bool _showDotsAxis;
    private long _driveSize;
    private PointF[] _line = new PointF[0], _dots = new PointF[0], _temps = new PointF[0];

    public string Title { get => _title; set { _title = value; Invalidate(); } }
    public string Head { get => _head; set { _head = value; Invalidate(); } }
    public bool ShowDotsAxis { get => _showDotsAxis; set { _showDotsAxis = value; Invalidate(); } }
    public long DriveSize { get => _driveSize; set { _driveSize = value; Invalidate(); } }

    // X is the place on the drive, 0..1; a NaN value is a stretch that was not measured.
    public void SetData(PointF[] line, PointF[]? dots)
    {
        _line = line ?? new PointF[0];
        _dots = dots ?? new PointF[0];
        Invalidate();
    }

    public void SetTemp(PointF[] temps) { _temps = temps ?? new PointF[0]; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(Palette.Dark);
        float k = g.DpiY / 96f, pad = 12 * k;
        using var ink   = new SolidBrush(Palette.OnDark);
        using var muted = new SolidBrush(Palette.OnDarkMuted);
        using var small = new Font("Segoe UI", 8.25f);
        using var bold  = new Font("Segoe UI", 12f, FontStyle.Bold);

        var headSize = g.MeasureString(_head, bold);
        g.DrawString(_head, bold, ink, Width - pad - headSize.Width, pad - 3 * k);
        using (var fit = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
            g.DrawString(_title, Font, ink, new RectangleF(pad, pad, Math.Max(1, Width - 3 * pad - headSize.Width), Font.GetHeight(g) + 2), fit);

        var line = Valid(_line); var dots = Valid(_dots); var temps = Valid(_temps);
        // The largest value rounded up as the report's chart does, so the four grid lines fall on round numbers.
        float top = (float)ReportBuilder.NiceCeil(line.Length == 0 ? 0 : line.Max(p => p.Y)),
            dotTop = (float)ReportBuilder.NiceCeil(dots.Length == 0 ? 0 : dots.Max(p => p.Y));
        float tLo = 0, tHi = 1;
        if (temps.Length > 0)
        {
            // Round degrees around the readings, so a few degrees of warming show.
            tLo = Math.Max(0, 10 * (float)Math.Floor((temps.Min(p => p.Y) - 2) / 10));
            tHi = tLo + 4 * Math.Max(5, 5 * (float)Math.Ceiling((temps.Max(p => p.Y) + 2 - tLo) / 20));
        }

        // The value axes: the line's on the left, the dots' and the temperature's on the right.
        string Tick(float v) => v.ToString(v >= 100 ? "0" : "0.##");
        var left = line.Length > 0 ? Enumerable.Range(0, 5).Select(j => Tick(top * j / 4)).ToArray() : null;
        var right = new List<(string[] Labels, Color Colour)>();
        if (_showDotsAxis && dots.Length > 0) right.Add((Enumerable.Range(0, 5).Select(j => Tick(dotTop * j / 4) + " ms").ToArray(), Dots));
        if (temps.Length > 0) right.Add((Enumerable.Range(0, 5).Select(j => Tick(tLo + (tHi - tLo) * j / 4) + " °C").ToArray(), Temp));
        float Wide(string[]? labels) => labels == null ? 0 : labels.Max(s => g.MeasureString(s, small).Width) + 4 * k;

        float leftW = Math.Max(Wide(left), 8 * k), rightW = right.Sum(a => Wide(a.Labels)) + 6 * k;
        float textH = small.GetHeight(g);
        var area = new RectangleF(pad + leftW, pad + Math.Max(Font.GetHeight(g), headSize.Height) + 6 * k, 0, 0);
        area.Width = Width - pad - rightW - area.X;
        area.Height = Height - pad - textH - 4 * k - area.Y;
        if (area.Width < 20 || area.Height < 10) return;

        float X(float place) => area.X + Math.Max(0, Math.Min(1, place)) * area.Width;
        float Y(float v, float lo, float hi) => area.Bottom - Math.Max(0, Math.Min(1, (v - lo) / (hi - lo))) * area.Height;

        // The frame: grid lines, the value labels at them, and the places on the drive below.
        using (var grid = new Pen(Grid, k))
        {
            for (int j = 0; j <= 4; j++)
            {
                float y = area.Bottom - area.Height * j / 4;
                g.DrawLine(grid, area.X, y, area.Right, y);
                if (left != null)
                    g.DrawString(left[j], small, muted, area.X - 4 * k - g.MeasureString(left[j], small).Width, y - textH / 2);
                float x = area.Right + 4 * k;
                foreach (var (labels, colour) in right)
                {
                    using (var b = new SolidBrush(colour)) g.DrawString(labels[j], small, b, x, y - textH / 2);
                    x += Wide(labels);
                }
            }
            g.DrawLine(grid, area.X, area.Y, area.X, area.Bottom);
            g.DrawLine(grid, area.Right, area.Y, area.Right, area.Bottom);
        }
        if (_driveSize > 0)
            for (int i = 0; i <= 5; i++)
            {
                string s = i == 0 ? "0" : Fmt.Size(_driveSize / 5 * i);
                float w = g.MeasureString(s, small).Width;
                g.DrawString(s, small, muted, area.X + area.Width * i / 5 - (i == 0 ? 0 : i == 5 ? w : w / 2), area.Bottom + 3 * k);
            }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var b = new SolidBrush(Dots))
            foreach (var p in dots)
                g.FillEllipse(b, X(p.X) - 2 * k, Y(p.Y, 0, dotTop) - 2 * k, 4 * k, 4 * k);
        Runs(g, _line, new Pen(Series, 2 * k), p => new PointF(X(p.X), Y(p.Y, 0, top)));
        Runs(g, _temps, new Pen(Temp, 2 * k), p => new PointF(X(p.X), Y(p.Y, tLo, tHi)));
    }

    private static PointF[] Valid(PointF[] points) => points.Where(p => !float.IsNaN(p.Y)).ToArray();

    // One stretch of line between gaps, so an unmeasured part of the drive is not bridged.
    private static void Runs(Graphics g, PointF[] points, Pen pen, Func<PointF, PointF> map)
    {
        using (pen)
        {
            var run = new List<PointF>();
            void Flush()
            {
                if (run.Count == 1) g.DrawLine(pen, run[0].X - pen.Width / 2, run[0].Y, run[0].X + pen.Width / 2, run[0].Y);
                else if (run.Count > 1) g.DrawLines(pen, run.ToArray());
                run.Clear();
            }
            foreach (var p in points)
            {
                if (float.IsNaN(p.Y)) Flush();
                else run.Add(map(p));
            }
            Flush();
        }
    }
}
