using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DiskProbe
{
    /// <summary>
    /// Once per start, asks the website for the number of the newest version and lets the version label
    /// in the footer say when there is a newer one.  No answer is no news: the label stays as it is.
    /// </summary>
    internal static class UpdateCheck
    {
        const string KeyPath = @"Software\SOLTAVEX.NET\DiskProbe";      // History's key

        /// <summary>The website; DISKPROBE_WEBSITE points it elsewhere, e.g. at a stand-in on this PC.</summary>
        static string Website =>
            Environment.GetEnvironmentVariable("DISKPROBE_WEBSITE") is string s && s.Length > 0 ? s.TrimEnd('/') : MainForm.Website;

        public const string HelpText =
            "When the app starts, DiskProbe asks www.soltavex.net for the number of the newest version - one small " +
            "text file. If there is a newer one, the version at the bottom left says so and a click on it opens the " +
            "website. Nothing else is sent: nothing about your drives, their tests or this PC.";

        public static bool Enabled
        {
            get
            {
                try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath);
                      return (k?.GetValue("UpdateCheck") as int?) is var v && (v == null || v != 0); }
                catch { return true; }
            }
            set { try { using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath); k?.SetValue("UpdateCheck", value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord); } catch { } }
        }

        public static void Attach(Form form, Label version)
        {
            if (!Enabled) return;
            form.Shown += (_, _) => Task.Run(() =>
            {
                try
                {
                    using var web = new WebClient();
                    string newest = web.DownloadString(Website + "/version.txt").Trim();
                    if (!Version.TryParse(newest, out var v) || v <= Version.Parse(MainForm.VersionText.Replace("v.", ""))) return;
                    if (form.IsDisposed || !form.IsHandleCreated) return;
                    form.BeginInvoke(new Action(() =>
                    {
                        version.Text = "v." + newest + " is out";
                        version.ForeColor = System.Drawing.Color.FromArgb(0, 102, 204);
                        version.Cursor = Cursors.Hand;
                        version.Click += (_, _) => Open();
                    }));
                }
                catch { }       // no network, no website or the window already gone: nothing to tell
            });
        }

        static void Open()
        {
            try { Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Could not open " + Website + ".\r\n\r\n" + ex.Message, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
