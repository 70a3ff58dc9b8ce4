using System.Windows.Forms;

namespace DiskProbe;

// A dark card that draws itself. Double-buffered, so the plots and the map do not flicker
// while a test updates them five times a second, and redrawn whole when resized.
internal class CardControl : Control
{
    public CardControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        BackColor = Palette.Dark;
        ForeColor = Palette.OnDark;
    }
}
