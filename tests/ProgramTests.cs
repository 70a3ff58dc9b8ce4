/*
 * Checks the command-line parser and what the main window does with the options it returns: fields
 * filled from valid switches, bad switches refused, the simulated drives with a chosen drive and
 * tab, and the F1 and F5 keys.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DiskProbe.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void CommandLineFillsOptionsAndHistoryFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dp-hist");
            var opt = Program.Parse(new[] { "/demo", "/file", "a.img", "/drive", "2", "/tab", "3", "/run", "Quick,bench", "/report", "r.html", "/history", dir }, out string error);
            try
            {
                Assert.Equal("", error);
                Assert.True(opt.Demo);
                Assert.Equal("a.img", opt.File);
                Assert.Equal(2, opt.Drive);
                Assert.Equal(3, opt.Tab);
                // The run list is split at commas and lowered, so "Quick,bench" gives "quick" and
                // "bench".
                Assert.Equal(new[] { "quick", "bench" }, opt.Run);
                Assert.Equal("r.html", opt.Report);
                // /history sets a static folder rather than a field of the options, which is why
                // the finally block puts it back to null for later tests.
                Assert.Equal(dir, History.FolderOverride);
            }
            finally { History.FolderOverride = null; }
        }

        /// <summary>
        /// Each case must give an error: an unknown switch, /drive with no value, /drive with a
        /// value that is not a number, and a run list naming "fast", which is not a known test.
        /// </summary>
        [Theory]
        [InlineData("/bogus")]
        [InlineData("/drive")]
        [InlineData("/drive", "two")]
        [InlineData("/run", "quick,fast")]
        public void BadCommandLineIsRefused(params string[] args)
        {
            Program.Parse(args, out string error);
            Assert.NotEqual("", error);
        }

        [Fact]
        public void DemoListsThreeDrivesAndSelectsTheChosenOne()
        {
            using (var ui = new Ui("/demo", "/drive", "2", "/tab", "4"))
            {
                Assert.Equal(4, ui.On(() => ui.Field<TabControl>("_tabs").SelectedIndex));
                Assert.True(ui.WaitFor(() => ui.Field<ListView>("_smartList").Items.Count > 1));
                var combo = ui.Field<ComboBox>("_cmbDrive");
                Assert.Equal(3, ui.On(() => combo.Items.Count));
                // "/drive 2" counts from zero, so the third listed drive, the simulated HDD, is
                // selected; "/tab 4" is zero-based in the same way.
                Assert.Equal("DEMO HDD 500GB", ui.On(() => ((DriveInfoEx)combo.SelectedItem).Model));
                Assert.Contains("3 drive(s) found (simulated - /demo).", ui.Log);
                Assert.Contains(ui.On(() => ui.Field<ListView>("_smartList").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToList()),
                    n => n == "Reallocated sectors count");
                ui.On(() => Ui.Key(ui.Form, Keys.F5));
                // F5 lists the drives again, which shows in the log as a second "3 drive(s) found"
                // line.
                Assert.True(ui.WaitFor(() => ui.Field<TextBox>("_log").Text.Split('\n').Count(l => l.Contains("3 drive(s) found")) == 2), "F5 did not list the drives again");
            }
        }

        [Fact]
        public void F1OpensTheHelpAndEscClosesIt()
        {
            using (var ui = new Ui("/demo"))
            {
                // The key is posted with BeginInvoke rather than run and waited on; the test then
                // polls the open forms for a visible help window.
                ui.Form.BeginInvoke(new System.Action(() => Ui.Key(ui.Form, Keys.F1)));
                Assert.True(ui.WaitFor(() => Application.OpenForms.OfType<HelpForm>().Any(f => f.Visible), 30), "no help window");
                ui.On(() => Ui.Key(Application.OpenForms.OfType<HelpForm>().First(), Keys.Escape));
                Assert.True(ui.WaitFor(() => !Application.OpenForms.OfType<HelpForm>().Any(), 30), "the help stayed open");
            }
        }
    }
}
