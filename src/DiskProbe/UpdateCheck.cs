using System.Windows.Forms;

namespace DiskProbe
{
    // Declared for the build; the update check issue writes it.
    internal static class UpdateCheck
    {
        public const string HelpText = "";
        public static bool Enabled { get; set; }
        public static void Attach(Form form, Label version) { }
    }
}
