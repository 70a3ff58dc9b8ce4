/*
 * Drives the main window's controls and checks what they show: each simulated drive picked in the
 * drive list, a start with no drives, and a click on the coffee button when no browser can start.
 * Controls are reached by their private field names, so renaming such a field in the form breaks
 * these tests.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DiskProbe.Tests
{
    public class ControlsTests
    {
        [Fact]
        public void PickingEachDemoDriveShowsItsVerdictAndFindings()
        {
            using (var ui = new Ui("/demo"))
            {
                var combo = ui.Field<ComboBox>("_cmbDrive");
                var header = ui.Field<HeaderCard>("_header");
                var findings = ui.Field<FindingsPanel>("_findings");
                Assert.True(ui.WaitFor(() => combo.Items.Count == 3));
                // The rows follow the drive list's order, index 0 to 2, which the loop below
                // selects in turn.
                var expected = new[]
                {
                    ("DEMO NVMe 1TB", "GOOD", "No SMART attribute reports a problem."),
                    ("DEMO SSD 500GB", "CAUTION", "About 8 % of the flash endurance is left"),
                    ("DEMO HDD 500GB", "BAD", "damaged sectors in total - the surface is degrading."),
                };
                for (int i = 0; i < expected.Length; i++)
                {
                    var (model, verdict, finding) = expected[i];
                    ui.On(() => combo.SelectedIndex = i);
                    // The verdict must open a line of the header and be followed by " - ", so a
                    // word elsewhere in the text does not pass; on failure the message carries the
                    // header's actual text.
                    Assert.True(ui.WaitFor(() => header.Text.Contains(model) && header.Text.Contains("\r\n" + verdict + " - ")), model + ": " + ui.On(() => header.Text));
                    string shown = ui.On(() => findings.Text);
                    Assert.Contains(finding, shown);
                    Assert.EndsWith("SMART data: simulated", shown);
                }
            }
        }

        [Fact]
        public void WithoutDrivesTheCardSaysNoneIsSelected()
        {
            using (var ui = new Ui())
            {
                Assert.True(ui.WaitFor(() => ui.Log.Contains("0 drive(s) found.")));
                // With zero drives nothing is selected, so the header holds only this placeholder
                // and the findings panel stays empty.
                Assert.Equal("No drive selected.", ui.On(() => ui.Field<HeaderCard>("_header").Text));
                Assert.Equal("", ui.On(() => ui.Field<FindingsPanel>("_findings").Text));
            }
        }

        // The browser cannot be started here, so the click ends in the message that names the address.
        [Fact]
        public void TheCoffeeButtonNamesThePageWhenNoBrowserStarts()
        {
            using (var ui = new Ui("/demo"))
            {
                var button = ui.Field<SupportButton>("_support");
                // OnClick is protected on Control, so it is invoked by reflection, and it is
                // posted with BeginInvoke because MessageBox.Show does not return until its box is
                // closed.
                ui.Form.BeginInvoke(new Action(() =>
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty })));
                Form box = null;
                Assert.True(ui.WaitFor(() => (box = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f != ui.Form && f.Text == "DiskProbe")) != null, 30), "no message");
                // The box's text is not exposed, so every private string field of its form is
                // read, and one of them must hold the page's address.
                var said = box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box));
                Assert.Contains(said, s => s != null && s.Contains("https://support.example/coffee"));
                ui.On(() => box.Close());
            }
        }
    }
}
