using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DiskProbe;

// The card above the tabs: which drive this is, the verdict in its colour, and the few numbers
// people look for first.
internal sealed class HeaderCard : CardControl
{
    private DriveInfoEx? _drive;
    private HealthReport? _health;
    private bool _reading;

    public void Show(DriveInfoEx? d, HealthReport? health, bool reading)
    {
        _drive = d; _health = health; _reading = reading;
        // The card is drawn, so its text is what it says, for screen readers.
        Text = d is null ? "No drive selected."
             : reading ? d + "\r\nReading SMART..."
             : health is null ? d.ToString()
             : d + "\r\n" + health.Headline + " - " + health.Summary;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(Palette.Dark);
        float k = g.DpiY / 96f, pad = 14 * k;
        using var ink   = new SolidBrush(Palette.OnDark);
        using var muted = new SolidBrush(Palette.OnDarkMuted);
        using var small = new Font("Segoe UI", 9f);
        using var bold  = new Font("Segoe UI", 11f, FontStyle.Bold);
        using var big   = new Font("Segoe UI", 20f, FontStyle.Bold);
        using var value = new Font("Segoe UI", 13f, FontStyle.Bold);
        using var fit   = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter };

        if (_drive is null)
        {
            g.DrawString("No drive selected.", bold, muted, pad, (Height - bold.GetHeight(g)) / 2);
            return;
        }

        // The verdict on the left.
        float x = pad, y = pad;
        g.DrawString("VERDICT", small, muted, x, y);
        y += small.GetHeight(g);
        if (_reading) g.DrawString("...", big, muted, x - 2 * k, y);
        else if (_health is not null)
            using (var b = new SolidBrush(Palette.Of(_health.Level))) g.DrawString(_health.Headline, big, b, x - 2 * k, y);
        x += 170 * k;
        using (var line = new Pen(Palette.Cells[0], k)) g.DrawLine(line, x - 14 * k, pad, x - 14 * k, Height - pad);

        // The key numbers on the right, as tiles, as far as the report has them.
        var tiles = new List<(string Label, string Value, bool Alarm)>();
        if (!_reading && _health is not null)
        {
            if (_health.TemperatureC is int t) tiles.Add(("TEMPERATURE", t + " °C", false));
            if (_health.LifePercent is int life) tiles.Add(("LIFE LEFT", life + " %", life <= 10));
            if (_health.PowerOnHours is long h) tiles.Add(("POWER-ON TIME", h.ToString("N0") + " h", false));
            if (_health.PowerCycles is long c) tiles.Add(("POWER CYCLES", c.ToString("N0"), false));
        }
        float right = Width - pad;
        for (int i = tiles.Count - 1; i >= 0; i--)
        {
            var (label, text, alarm) = tiles[i];
            float w = Math.Max(g.MeasureString(label, small).Width, g.MeasureString(text, value).Width);
            float left = right - w;
            if (left < x + 200 * k) break;                  // the drive's name comes first
            g.DrawString(label, small, muted, left, pad);
            using (var b = new SolidBrush(alarm ? Palette.Of(Level.Bad) : Palette.OnDark))
                g.DrawString(text, value, b, left, pad + small.GetHeight(g));
            right = left - 22 * k;
        }

        // The drive and what the verdict means in between.
        var room = new RectangleF(x, pad - 2 * k, Math.Max(1, right - x), bold.GetHeight(g));
        g.DrawString(_drive.ToString(), bold, ink, room, fit);
        room.Y += room.Height + 2 * k; room.Height = small.GetHeight(g);
        string id = (_drive.Serial.Length > 0 ? "Serial " + _drive.Serial + "     " : "")
                  + (_drive.Firmware.Length > 0 ? "Firmware " + _drive.Firmware : "");
        g.DrawString(id, small, muted, room, fit);
        // The summary runs under the tiles, so it is never cut for them.
        room.Y = Math.Max(room.Y + room.Height + 4 * k, pad + small.GetHeight(g) + value.GetHeight(g));
        room.Width = Width - pad - x; room.Height = Font.GetHeight(g);
        if (_reading) g.DrawString("Reading SMART...", Font, muted, room, fit);
        else if (_health is not null) g.DrawString(_health.Summary, Font, ink, room, fit);
    }
}
