using System.Drawing;
using System.Windows.Forms;

namespace DiskProbe
{
    // Declared for the build; the issue on the window's controls writes them.
    internal static class Palette
    {
        public static readonly Color Dark = Color.FromArgb(24, 26, 30), OnDark = Color.FromArgb(225, 230, 240), OnDarkMuted = Color.FromArgb(138, 145, 158);
        public static readonly Color[] Cells = { Color.Black, Color.Gray, Color.Silver, Color.Green, Color.Orange, Color.Red, Color.Blue };
    }
    internal class CardControl : Control { }
    internal sealed class HeaderCard : CardControl { public void Show(DriveInfoEx d, HealthReport health, bool reading) { } }
    internal sealed class FindingsPanel : CardControl { public void Show(HealthReport health, string smartSource) { } }
    internal sealed class PlotControl : CardControl
    {
        public string Title = "", Head = "";
        public bool ShowDotsAxis;
        public long DriveSize;
        public void SetData(PointF[] line, PointF[] dots) { }
        public void SetTemp(PointF[] temps) { }
    }
    internal sealed class SupportButton : Control
    {
        public bool ShowCaption = true;
        public int PreferredWidth => 40;
        public static void OpenPage(IWin32Window owner) { }
    }
    internal static class AppIcon { public static void Apply(Form f) { } }
}
