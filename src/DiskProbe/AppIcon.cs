using System.Drawing;
using System.Windows.Forms;

namespace DiskProbe;

// The program's icon on a window. There is no art for it yet, so it is a blank square in the
// colour of the cards, made here, until the icon is drawn.
internal static class AppIcon
{
    private static Icon? _icon;

    public static void Apply(Form form)
    {
        if (_icon is null)
        {
            using var art = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(art)) g.Clear(Palette.Dark);
            _icon = Icon.FromHandle(art.GetHicon());
        }
        form.Icon = _icon;
    }
}
