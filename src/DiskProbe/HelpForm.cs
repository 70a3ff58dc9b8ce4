/*
 * Builds a fixed-size help dialog that sizes itself to its content. The constructor assembles a
 * one-column outer table: an intro, a two-column key table made from Rows, panels for history,
 * update checking and support, and a Close button. Every pixel size goes through the private
 * LogicalToDeviceUnits, which measures the screen DPI once and reuses it. The two tick boxes write
 * their settings the moment they change, and the delete button asks before it acts. OnLoad
 * switches the outer table to scrolling only when the window is taller than the screen's working
 * area, and OnShown then focuses Close and returns the scroll to the top.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DiskProbe
{
    /// <summary>
    /// The help window - what the toolbar items and tabs do, and the rules of the block map.
    /// Sizes scale with the screen's DPI, so the text stays in proportion between small displays
    /// and large ones.
    /// </summary>
    internal sealed class HelpForm : Form
    {
        private const string Title = "DiskProbe - help";

        /// <summary>
        /// Colour roles: Plane fills the window background, Ink is the main text and the tick
        /// boxes, Muted is the key descriptions, and Accent is the headings and the support link.
        /// They are static, so every help window shares the same instances.
        /// </summary>
        private static readonly Color Plane = Color.FromArgb(240, 242, 245);
        private static readonly Color Ink = Color.FromArgb(30, 34, 40);
        private static readonly Color Muted = Color.FromArgb(120, 126, 136);
        private static readonly Color Accent = Color.FromArgb(30, 110, 170);
        /// <summary>
        /// Both fonts are 9 point, regular for body text and bold for keys and headings. They are
        /// created once and shared by every instance.
        /// </summary>
        private static readonly Font UiFont = new Font("Segoe UI", 9F);
        private static readonly Font UiBold = new Font("Segoe UI", 9F, FontStyle.Bold);

        private const string Intro =
            "DiskProbe tells you whether a hard disk, SSD or NVMe drive is healthy. It reads the " +
            "drive's own SMART records, measures how fast it reads across the whole surface, and " +
            "can read every block to find the slow and the unreadable ones. The verdict - Good, " +
            "Caution or Bad - is drawn from all of that, with the reasons listed next to it. Every " +
            "test only reads, so it is safe to run on a disk with data on it. The only things that " +
            "write are the two Refresh functions, and only after you confirm them.";

        /// <summary>
        /// What the support button is for.
        /// </summary>
        private const string Thanks =
            "This app is free, and it stays free. If it saved you time, you can buy me a coffee - " +
            "that is what pays for the evenings that go into these tools. Thank you!";

        /// <summary>
        /// Each tuple becomes one row of the key table, in this order. An empty Key marks a section
        /// heading, so its Text is drawn as a bold accent title across both columns instead of as a
        /// description with no key.
        /// </summary>
        private static readonly (string Key, string Text)[] Rows =
        {
            ("", "The toolbar"),
            ("Drive", "The physical drive to examine - its SMART data is read as soon as it is picked"),
            ("Refresh", "Looks for drives again. Plugging or swapping a USB disk is noticed by itself and the new drive gets selected; during a running test the list waits until it ends"),
            ("Report...", "Saves everything measured on this drive as one HTML file"),
            ("TRIM...", "Asks Windows to send TRIM for the free space of the drive's volumes, so an SSD keeps writing fast. Files are not touched; deleted files can no longer be recovered afterwards. When TRIM cannot reach the drive - typically through a USB enclosure - the button says so instead"),
            ("Support", "The coffee cup - opens the support page in the browser"),
            ("", "The tabs"),
            ("Health / SMART", "The drive's attributes and the findings behind the verdict. Coloured rows are the ones that count against it"),
            ("Benchmark", "Read speed from the first sector to the last (line) and the time of small reads at random places (dots). Quick samples 120 points in under a minute; Long reads the whole disk, which takes as long as the full block test"),
            ("Block test", "Reads the surface in 1 MB blocks and sorts each by its response time. Full surface reads everything and takes hours on a large disk; Quick reads evenly spread samples in minutes"),
            ("Refresh slow blocks", "Optional. Tick the box before a block test and it refreshes slow blocks as it finds them, or use the button during or after the test. It reads each block that took 100 ms or more and writes the same data back, so the drive stores it anew - on an SSD that often makes old data read fast again. It writes to the drive, asks first, locks the drive's volumes meanwhile and is refused on the Windows disk. Run the block test again to see the effect"),
            ("Refresh whole drive", "Rewrites every block of the drive with its own data, not only the slow ones - for a drive whose old data reads slowly all over or that lay unpowered for long. Takes about three times as long as a full block test and costs an SSD one full drive write. Same safeguards as above"),
            ("Temperature", "During a benchmark or a block test the drive is asked for its temperature every half minute, between two reads. The block test draws it as the orange line; a drive that gets too hot under load is named in the verdict"),
            ("History", "What earlier tests of this drive found, newest first: the SMART counters, the verdict and the test totals. A row where an error counter grew is highlighted"),
            ("Log", "Every slow or unreadable block with its LBA, and what the app did"),
            ("", "Reading the block map"),
            ("Grey", "Normal - under 25 ms, or under 100 ms"),
            ("Green / orange", "Slow - under 250 ms, or under 1 s. A few are harmless, a cluster is a weak area"),
            ("Red", "Over 1 s - the drive needed many retries; these sectors are about to fail"),
            ("Blue", "Unreadable - a bad block"),
            ("", "Keys"),
            ("F1", "This help"),
            ("F5", "Refresh the drive list"),
            ("Esc", "Close this window"),
        };

        /// <summary>
        /// Kept as a field because OnLoad may switch this table to scrolling and OnShown resets its
        /// scroll position.
        /// </summary>
        private TableLayoutPanel _outer;
        private Button _close;

        public HelpForm()
        {
            Text = Title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The 96 DPI design base matches the divisor in LogicalToDeviceUnits, so at 96 DPI
            // both scale by a factor of 1.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Plane;
            Font = UiFont;
            KeyPreview = true;

            // The six rows, top to bottom, are the intro, the key table, history, updates, support
            // and Close. The padding of 18/16/18/10 logical units becomes 27/24/27/15 pixels at
            // 144 DPI.
            _outer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(
                    LogicalToDeviceUnits(18),
                    LogicalToDeviceUnits(16),
                    LogicalToDeviceUnits(18),
                    LogicalToDeviceUnits(10)),
            };
            // One AutoSize style per row lets each row take exactly its content's height, so the
            // table reports its full preferred size to the auto-sizing form.
            for (int i = 0; i < 6; i++)
                _outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label intro = NewLabel(Intro, Ink, UiFont);
            // A MaximumSize with height 0 caps only the width. The auto-sized label therefore
            // wraps at 580 logical units and grows down by as many lines as it needs.
            intro.MaximumSize = new Size(LogicalToDeviceUnits(580), 0);
            intro.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(12));
            _outer.Controls.Add(intro, 0, 0);

            _outer.Controls.Add(BuildRows(), 0, 1);
            _outer.Controls.Add(BuildHistory(), 0, 2);
            _outer.Controls.Add(BuildUpdates(), 0, 3);
            _outer.Controls.Add(BuildSupport(), 0, 4);

            // Besides this button, F1 and Escape close the window too.
            _close = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.OK,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, LogicalToDeviceUnits(14), 0, 0),
                // Horizontal padding - without it the stretched button shows the label tight against
                // its left edge.
                Padding = new Padding(
                    LogicalToDeviceUnits(14), LogicalToDeviceUnits(3),
                    LogicalToDeviceUnits(14), LogicalToDeviceUnits(3)),
            };
            _outer.Controls.Add(_close, 0, 5);

            Controls.Add(_outer);
            // Both point at Close, so Enter and Escape each end the dialog with DialogResult.OK.
            AcceptButton = _close;
            CancelButton = _close;
            // The window fits its table by itself.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        /// <summary>
        /// Builds the key table from Rows: column 0 holds the bold key and column 1 the wrapped
        /// grey description, and both columns size to their widest content.
        /// </summary>
        private Control BuildRows()
        {
            var t = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Counts every entry, headings included, so it is also the table row index passed to
            // each Controls.Add.
            int row = 0;
            foreach (var (key, text) in Rows)
            {
                t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                if (key.Length == 0) // a heading spanning both columns
                {
                    var head = NewLabel(text, Accent, UiBold);
                    // The first heading gets no top gap because it sits right under the intro's
                    // 12-unit bottom margin. Later headings get 14 units to separate the sections.
                    head.Margin = new Padding(0, row == 0 ? 0 : LogicalToDeviceUnits(14), 0, LogicalToDeviceUnits(4));
                    t.Controls.Add(head, 0, row);
                    t.SetColumnSpan(head, 2);
                }
                else
                {
                    Label name = NewLabel(key, Ink, UiBold);
                    // The 20-unit right margin is the only gap between the key column and the
                    // description column.
                    name.Margin = new Padding(0, LogicalToDeviceUnits(2), LogicalToDeviceUnits(20), LogicalToDeviceUnits(2));
                    t.Controls.Add(name, 0, row);

                    Label desc = NewLabel(text, Muted, UiFont);
                    // Descriptions wrap at 430 logical units, so the long entries run to several
                    // lines while the key column stays narrow.
                    desc.MaximumSize = new Size(LogicalToDeviceUnits(430), 0);
                    desc.Margin = new Padding(0, LogicalToDeviceUnits(2), 0, LogicalToDeviceUnits(2));
                    t.Controls.Add(desc, 1, row);
                }
                row++;
            }
            return t;
        }

        /// <summary>
        /// The history of tested drives and the switch for it. The switch is here so the decision
        /// is made with the full sentence in front of the tickbox.
        /// </summary>
        private Control BuildHistory()
        {
            // Four rows: heading, description with the folder path, on/off tick box and delete
            // button.
            var panel = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 4,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, LogicalToDeviceUnits(16), 0, 0),
            };
            for (int i = 0; i < 4; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var heading = NewLabel("History", Accent, UiBold);
            heading.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4));
            panel.Controls.Add(heading, 0, 0);

            // The folder path is appended so the location of the stored files can be read right in
            // the dialog.
            var description = NewLabel(History.HelpText + " Folder: " + History.Folder, Ink, UiFont);
            description.MaximumSize = new Size(LogicalToDeviceUnits(580), 0);
            panel.Controls.Add(description, 0, 1);

            var switcher = new CheckBox
            {
                Text = "Keep a history of the drives tested on this PC",
                Checked = History.Enabled,
                AutoSize = true,
                Font = UiFont,
                ForeColor = Ink,
                Margin = new Padding(0, LogicalToDeviceUnits(6), 0, 0),
            };
            // The setting is assigned on every change, not on Close. Unticking therefore holds
            // even if the window is dismissed with Escape.
            switcher.CheckedChanged += (_, _) => History.Enabled = switcher.Checked;
            panel.Controls.Add(switcher, 0, 2);

            var clear = new Button
            {
                Text = "Delete the history",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = UiFont,
                Margin = new Padding(0, LogicalToDeviceUnits(6), 0, 0),
                Padding = new Padding(
                    LogicalToDeviceUnits(8), LogicalToDeviceUnits(2),
                    LogicalToDeviceUnits(8), LogicalToDeviceUnits(2)),
            };
            clear.Click += (_, _) =>
            {
                // Button2, which is No, is the default, so Enter pressed by habit does not delete.
                // Any answer other than Yes leaves the history untouched.
                if (MessageBox.Show(this, "Delete the history of all drives kept on this PC?",
                                    "DiskProbe", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                int removed = History.Clear();
                // Clear's return value is shown as a count: 1 gives "1 file deleted" and 0 gives
                // "0 files deleted". Disabling the button keeps that result visible and prevents a
                // second delete.
                clear.Text = removed == 1 ? "1 file deleted" : removed.ToString() + " files deleted";
                clear.Enabled = false;
            };
            panel.Controls.Add(clear, 0, 3);
            return panel;
        }

        /// <summary>The check for a newer version: what it does and the switch for it.</summary>
        private Control BuildUpdates()
        {
            // Same layout as the history panel without a delete button: heading, description and
            // tick box.
            var panel = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 3,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, LogicalToDeviceUnits(16), 0, 0),
            };
            for (int i = 0; i < 3; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var heading = NewLabel("Updates", Accent, UiBold);
            heading.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4));
            panel.Controls.Add(heading, 0, 0);

            var description = NewLabel(UpdateCheck.HelpText, Ink, UiFont);
            description.MaximumSize = new Size(LogicalToDeviceUnits(580), 0);
            panel.Controls.Add(description, 0, 1);

            var switcher = new CheckBox
            {
                Text = "Check for a newer version when the app starts",
                Checked = UpdateCheck.Enabled,
                AutoSize = true,
                Font = UiFont,
                ForeColor = Ink,
                Margin = new Padding(0, LogicalToDeviceUnits(6), 0, 0),
            };
            // Like the history switch, this assigns the setting immediately, with no apply step.
            switcher.CheckedChanged += (_, _) => UpdateCheck.Enabled = switcher.Checked;
            panel.Controls.Add(switcher, 0, 2);

            return panel;
        }

        /// <summary>The coffee thanks and the link to the support page.</summary>
        private Control BuildSupport()
        {
            var panel = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 3,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, LogicalToDeviceUnits(16), 0, 0),
            };
            for (int i = 0; i < 3; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var heading = NewLabel("Support", Accent, UiBold);
            heading.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4));
            panel.Controls.Add(heading, 0, 0);

            var thanks = NewLabel(Thanks, Ink, UiFont);
            thanks.MaximumSize = new Size(LogicalToDeviceUnits(580), 0);
            panel.Controls.Add(thanks, 0, 1);

            // The label's text is the page address itself. All three link colours are Accent, so
            // it looks the same before, during and after a click.
            var link = new LinkLabel
            {
                Text = SupportButton.Page,
                AutoSize = true,
                Font = UiFont,
                LinkColor = Accent,
                ActiveLinkColor = Accent,
                VisitedLinkColor = Accent,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(0, LogicalToDeviceUnits(6), 0, 0),
            };
            // The browser opens, but the address is on the label too - if the default browser
            // cannot be started, the address can still be read and typed.
            link.LinkClicked += (_, _) => SupportButton.OpenPage(this);
            panel.Controls.Add(link, 0, 2);

            return panel;
        }

        // Control.LogicalToDeviceUnits is missing from Mono's WinForms; this scales the same way,
        // by the screen's DPI, as the main window does.
        private float _dpi;

        /// <summary>
        /// Hides the inherited method for every call in this class. The result scales from the 96
        /// DPI base and truncates: 18 at 144 DPI gives 27, and 10 at 120 DPI gives 12 (12.5 cut
        /// down).
        /// </summary>
        private new int LogicalToDeviceUnits(int value)
        {
            // A value of 0 means the DPI has not been measured yet. The first call, made in the
            // constructor, reads the vertical DPI from a temporary Graphics, and later calls reuse
            // it.
            if (_dpi == 0) using (Graphics g = CreateGraphics()) _dpi = g.DpiY;
            return (int)(value * _dpi / 96f);
        }

        /// <summary>
        /// Shared label factory. Its default margin of 2 pixels is not DPI-scaled, and most callers
        /// replace it with a scaled margin.
        /// </summary>
        private static Label NewLabel(string text, Color colour, Font font)
        {
            return new Label
            {
                Text = text,
                ForeColor = colour,
                Font = font,
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 2),
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // On a laptop at 150 per cent the window can be taller than the screen it opens on,
            // and the Close button lies beyond the lower edge. Then - and only then - the
            // text scrolls instead.
            Rectangle area = Screen.FromControl(Owner ?? (Control)this).WorkingArea;
            // When the window fits, the auto-sized layout stays exactly as built.
            if (Height <= area.Height) return;

            // Widens the window by the scroll bar's width so the bar that appears does not take
            // room from the wrapped text.
            int width = Width + SystemInformation.VerticalScrollBarWidth;
            // Both auto-size settings must be off. Otherwise the form and the table would grow
            // back to the full content height and no scrolling would occur.
            AutoSize = false;
            _outer.AutoSize = false;
            _outer.AutoScroll = true;
            // The window takes the full working-area height from the top. Its left edge stays
            // where it was, shifted left only as far as needed to keep the right edge on screen,
            // and never past area.Left. For example, with an area of 0 to 1920, width 700 and Left
            // 1500: min(1500, 1220) is 1220, then max(0, 1220) is 1220.
            Bounds = new Rectangle(
                Math.Max(area.Left, Math.Min(Left, area.Right - width)),
                area.Top,
                width,
                area.Height);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ActiveControl = _close; // so Enter closes, and no text starts selected
            // Runs only in the scrolling case, and after Close, the last row of the table, has
            // been made the active control, so the text is shown from the top.
            if (_outer.AutoScroll) _outer.AutoScrollPosition = Point.Empty;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F1 closes the help that is already open. Escape closes through CancelButton.
            if (keyData == Keys.F1)
            {
                // Returning true marks F1 as handled, so it is not passed on to the focused
                // control.
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
