using System.Drawing;

namespace DiskProbe;

// The colours of the dark cards, the same as the main window's.
internal static class Palette
{
    public static readonly Color Dark = Color.FromArgb(24, 26, 30), OnDark = Color.FromArgb(225, 230, 240), OnDarkMuted = Color.FromArgb(138, 145, 158);

    // One colour per value of ScanResult.Cells: not read yet, the two greys of a normal block,
    // green, orange and red for the slow bands, blue for unreadable - the report's colours.
    public static readonly Color[] Cells =
    {
        Color.FromArgb(48, 52, 60), Color.FromArgb(138, 147, 163), Color.FromArgb(179, 186, 198),
        Color.FromArgb(12, 163, 12), Color.FromArgb(250, 178, 25), Color.FromArgb(208, 59, 59),
        Color.FromArgb(64, 120, 255),
    };

    // A verdict or a finding in the colour of its level; a plain note stays grey.
    public static Color Of(Level level) => level switch
    {
        Level.Good => Cells[3],
        Level.Caution => Cells[4],
        Level.Bad => Cells[5],
        _ => OnDarkMuted,
    };
}
