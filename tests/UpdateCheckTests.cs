/*
 * Tests the update check against a small HTTP server on loopback: each case points
 * DISKPROBE_WEBSITE at the server, starts the program in /demo mode through Ui and watches the
 * footer version label. The server records the request path and counts requests, so a test can
 * tell whether the program asked, what it asked for, and whether the label changed only for a
 * newer version. The switch and the variable are restored after each run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DiskProbe.Tests
{
    public class UpdateCheckTests
    {
        // The website on loopback: answers each request with the version given (null: hangs up without an answer).
        sealed class Site : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port; Url reads it back once the listener has
            /// started.
            /// </summary>
            readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public int Asked;
            public string Path = "";
            public string Url => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

            public Site(string version)
            {
                _listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            using var client = _listener.AcceptTcpClient();
                            var stream = client.GetStream();
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            Path = reader.ReadLine().Split(' ')[1];
                            // Reads the header lines up to the blank line that ends them, so the
                            // answer goes out only after the whole request is in.
                            while (reader.ReadLine() is string line && line.Length > 0) { }
                            if (version != null)
                            {
                                // The length counts the trailing newline too, hence the + 1.
                                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: "
                                    + (version.Length + 1) + "\r\nConnection: close\r\n\r\n" + version + "\n");
                                stream.Write(answer, 0, answer.Length);
                            }
                            // Counted after writing, so once Asked is above zero the answer has
                            // been sent.
                            Interlocked.Increment(ref Asked);
                        }
                    }
                    catch (Exception) { }     // stopped
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Stopping the listener makes the waiting AcceptTcpClient throw, which the catch turns
            /// into the end of the serving thread.
            /// </summary>
            public void Dispose() => _listener.Stop();
        }

        // Starts the program with the check switched as asked and the website pointed at the site; both put back after.
        static void Run(Site site, bool enabled, Action<Ui, Label> check)
        {
            bool was = UpdateCheck.Enabled;
            string website = Environment.GetEnvironmentVariable("DISKPROBE_WEBSITE");
            UpdateCheck.Enabled = enabled;
            Environment.SetEnvironmentVariable("DISKPROBE_WEBSITE", site.Url);
            try
            {
                using var ui = new Ui("/demo");
                // The footer is the plain Label (not a derived type) whose text starts with "v.",
                // searched among all nested controls on the window's thread.
                check(ui, ui.On(() => All(ui.Form).OfType<Label>().First(l => l.GetType() == typeof(Label) && l.Text.StartsWith("v."))));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DISKPROBE_WEBSITE", website);
                UpdateCheck.Enabled = was;
            }
        }

        /// <summary>
        /// Walks the control tree depth first, each control before its own children.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

        [Theory]
        [InlineData("1.1.0", "v.1.1.0 is out")]
        [InlineData("1.0.0", null)]
        [InlineData(null, null)]
        public void TheFooterTellsOnlyOfANewerVersion(string served, string told)
        {
            using var site = new Site(served);
            Run(site, true, (ui, label) =>
            {
                Assert.True(ui.WaitFor(() => site.Asked > 0), "the website was not asked");
                Assert.Equal("/version.txt", site.Path);
                // Nothing should change, so there is no event to wait for and the fixed pause is
                // the only bound.
                if (told == null) Thread.Sleep(2000);       // time to (wrongly) tell
                else Assert.True(ui.WaitFor(() => label.Text == told), "the label says " + ui.On(() => label.Text));
                Assert.Equal(told ?? MainForm.VersionText, ui.On(() => label.Text));
            });
        }

        [Fact]
        public void SwitchedOffNothingIsAsked()
        {
            using var site = new Site("1.1.0");
            Run(site, false, (ui, label) =>
            {
                // Seeing the three demo drives listed shows the window is running before the pause
                // that gives any check time to reach the site.
                Assert.True(ui.WaitFor(() => ui.Field<ComboBox>("_cmbDrive").Items.Count == 3), "the drives were not listed");
                Thread.Sleep(3000);
                Assert.Equal(0, site.Asked);
                Assert.Equal(MainForm.VersionText, ui.On(() => label.Text));
            });
        }
    }
}
