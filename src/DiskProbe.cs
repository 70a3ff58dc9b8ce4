/*
 * Runs a Windows Forms window that lists drives, reads their SMART data and history, and runs one
 * disk operation at a time: benchmark, block test, slow-block or whole-drive refresh, or TRIM.
 * Drive listing and SMART reads run on worker tasks and hand results back to the UI thread through
 * BeginInvoke. Start launches each operation on a background task guarded by the _running name,
 * and background lines travel through _logQueue until the 200 ms timer drains them and redraws
 * progress. When a run ends, the drive's health is judged again, a history row is saved, and
 * AutoStep takes the next queued command-line step. Device-change messages restart a short timer,
 * so a burst of them leads to a single rescan, which waits if a run is active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DiskProbe {
  public sealed class MainForm : Form {
    readonly Options _opt;
    /// <summary>
    /// The drive now shown; completion handlers compare against it and redraw only when their drive
    /// is still the selected one.
    /// </summary>
    DriveInfoEx _drive;
    /// <summary>
    /// Replaced by Start for every run; StopRun cancels whichever source belongs to the current
    /// run.
    /// </summary>
    CancellationTokenSource _cts;
    /// <summary>
    /// Set by WithSource only while a benchmark or block test has the device open, so StopRun can
    /// cancel the read in progress; null otherwise.
    /// </summary>
    BlockSource _source;
    /// <summary>
    /// Result of the latest refresh, whether by request, whole-drive or inside a block test; OnTick
    /// reads it for progress and Record for the history row.
    /// </summary>
    RefreshResult _refresh;
    /// <summary>
    /// Temperature sampler of the running benchmark or block test; when the run ends its last SMART
    /// reading replaces the drive's stored one.
    /// </summary>
    TempSampler _sampler;
    /// <summary>
    /// Outcome of the last TRIM, written into that run's history row as 1 or 0.
    /// </summary>
    bool _trimOk;
    /// <summary>
    /// Per-drive results keyed by DriveInfoEx.Key and created lazily by StateOf, so results survive
    /// switching drives and any rescan that yields the same key.
    /// </summary>
    readonly Dictionary<string, DriveState> _states = new Dictionary<string, DriveState>();
    /// <summary>
    /// Lines produced on worker threads wait here, because only the UI thread may append to the log
    /// box.
    /// </summary>
    readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
    /// <summary>
    /// Fires five times a second to drain the log queue and redraw the running operation's
    /// progress.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 200 };
    /// <summary>
    /// Name of the running operation ("bench", "scan", "refresh", "whole" or "trim"), or empty when
    /// idle; every start method checks it so that only one run touches the drive at a time.
    /// </summary>
    string _running = "";
    /// <summary>
    /// Windows message that reports a device being added, removed or changed; WndProc reacts to it.
    /// </summary>
    const int WM_DEVICECHANGE = 0x0219;

    // The window is laid out for 96 dpi and then rescaled as a whole, so every
    // margin, caption and column grows by the same factor.
    float _dpiScale = 1;

    static readonly Color Plane = Color.FromArgb(240, 242, 245), Ink = Color.FromArgb(30, 34, 40),
      Muted = Color.FromArgb(120, 126, 136), Dark = Color.FromArgb(24, 26, 30),
      Alarm = Color.FromArgb(192, 57, 43), OnDark = Color.FromArgb(225, 230, 240), OnDarkMuted = Color.FromArgb(138, 145, 158);
    static readonly Font ToolFont = new Font("Segoe UI", 10.5f), TabFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);

    // Tabs drawn by hand, wide enough for a thumb, with a bar at the top of the open one.
    const int TabWidth = 170, TabHeight = 36;
    static readonly Color StartGreen = Color.FromArgb(39, 174, 96), StopRed = Color.FromArgb(192, 57, 43),
      ButtonOff = Color.FromArgb(200, 205, 212), TabOpen = Color.FromArgb(39, 174, 96), TabOpenEdge = Color.FromArgb(27, 124, 68);

    // Controls.
    readonly ComboBox _cmbDrive = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = ToolFont };
    readonly Button _btnRefresh = new Button { Text = "Refresh", Font = ToolFont };
    readonly Button _btnReport = new Button { Text = "Report...", Font = ToolFont };
    readonly Button _btnTrim = new Button { Text = "TRIM...", Font = ToolFont };
    readonly SupportButton _support = new SupportButton { ShowCaption = false };
    readonly Label _lblStatus = new Label { Text = "" };

    readonly HeaderCard _header = new HeaderCard { Dock = DockStyle.Fill };
    readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
    /// <summary>
    /// Eight columns, filled row by row by FillSmartList in the same order.
    /// </summary>
    readonly ListView _smartList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
      HideSelection = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle };
    readonly FindingsPanel _findings = new FindingsPanel { Dock = DockStyle.Fill };

    readonly ListView _histList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
      HideSelection = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle };

    readonly Button _btnBench = new Button { Text = "Start benchmark" };
    readonly ComboBox _cmbBench = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Label _lblBench = new Label { AutoEllipsis = true };
    /// <summary>
    /// The second axis carries the access-time dots drawn next to the transfer-rate line.
    /// </summary>
    readonly PlotControl _benchPlot = new PlotControl { Dock = DockStyle.Fill, ShowDotsAxis = true };
    const string BenchHint = "Reads only. Quick samples 120 points of the surface; Long reads the whole disk.";

    readonly Button _btnScan = new Button { Text = "Start block test" };
    /// <summary>
    /// Starts disabled; UpdateRefreshButton enables it once a block test has left slow blocks that
    /// still need refreshing.
    /// </summary>
    readonly Button _btnRefreshSlow = new Button { Text = RefreshCaption, Enabled = false };
    readonly Button _btnWhole = new Button { Text = WholeCaption };
    const string RefreshCaption = "Refresh slow blocks...";
    const string WholeCaption = "Refresh whole drive...";
    /// <summary>
    /// Restarted by Start for every run; the whole-drive refresh uses it to estimate the time
    /// remaining.
    /// </summary>
    readonly Stopwatch _opClock = new Stopwatch();
    /// <summary>
    /// Status line shown after a run. Start resets it to "Ready." and the TRIM completion
    /// overwrites it with its own result.
    /// </summary>
    string _doneStatus = "";
    readonly CheckBox _chkAuto = new CheckBox { Text = "Refresh slow blocks during the test", AutoSize = false };
    readonly ComboBox _cmbMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Progress is kept in tenths of a percent, so 0.5 % of the way is the value 5.
    /// </summary>
    readonly ProgressBar _progress = new ProgressBar { Maximum = 1000 };
    readonly Label _lblScan = new Label { AutoEllipsis = true };
    const string ScanHint = "Reads every block and times it. The test itself writes nothing to the drive.";
    const string ScanPlotTitle = "Read speed over the surface (MB/s)";
    readonly BlockMapControl _map = new BlockMapControl { Dock = DockStyle.Fill };
    readonly PlotControl _scanPlot = new PlotControl { Dock = DockStyle.Fill };

    readonly TextBox _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
      ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = new Font("Consolas", 10f), WordWrap = false };

    /// <summary>
    /// Queues the command-line steps, builds the three-row layout, scales everything to the
    /// screen's dpi and wires the events. The first drive listing waits for Shown, when the window
    /// handle exists.
    /// </summary>
    internal MainForm(Options opt) {
      _opt = opt;
      // _autoRun is declared further down, but field initializers run before the constructor body,
      // so the queue already exists here.
      foreach (var s in opt.Run) _autoRun.Enqueue(s);
      // A report path alone also counts as pending, so AutoStep writes the report after the first
      // SMART read and then closes the window.
      _autoPending = _autoRun.Count > 0 || opt.Report.Length > 0;

      Text = "DiskProbe - drive health, benchmark and surface test";
      AppIcon.Apply(this);
      Font = new Font("Segoe UI", 10f);
      MinimumSize = new Size(1000, 680);
      Size = new Size(1180, 840);
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = Plane;

      // Rows are a 50 px toolbar, the tabs filling the middle and a 30 px footer, all at 96 dpi
      // before scaling.
      var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
      root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
      root.Controls.Add(BuildToolbar(), 0, 0);
      root.Controls.Add(BuildContent(), 0, 1);
      root.Controls.Add(BuildFooter(), 0, 2);
      Controls.Add(root);

      // Example: a 144 dpi screen gives a factor of 1.5, which turns the 170 x 36 tab size into
      // 255 x 54.
      using (var g = CreateGraphics()) _dpiScale = g.DpiY / 96f;
      // Tab size is set again from the 96-dpi constants times the factor, replacing the unscaled
      // size that BuildContent gave.
      _tabs.ItemSize = new Size((int)(TabWidth * _dpiScale), (int)(TabHeight * _dpiScale));
      // Near 96 dpi the factor stays within 0.01 of 1, and the form is not rescaled at all.
      if (Math.Abs(_dpiScale - 1f) > 0.01f) {
        Scale(new SizeF(_dpiScale, _dpiScale));
        // Column widths are multiplied separately so the list columns grow by the same factor as
        // the rest of the window.
        foreach (ColumnHeader c in _smartList.Columns) c.Width = (int)(c.Width * _dpiScale);
        foreach (ColumnHeader c in _histList.Columns) c.Width = (int)(c.Width * _dpiScale);
      }

      // SelectedItem is null when the list has been cleared, which reaches SelectDrive as "no
      // drive".
      _cmbDrive.SelectedIndexChanged += (_, _) => SelectDrive(_cmbDrive.SelectedItem as DriveInfoEx);
      _btnRefresh.Click += (_, _) => RefreshDrives();
      _btnReport.Click += (_, _) => SaveReport();
      // Each start button doubles as Stop while its own run is active; otherwise it starts a new
      // run.
      _btnBench.Click += (_, _) => {
        if (_running == "bench") { StopRun(); return; }
        // Index 1 of the benchmark list is "Long (whole disk)".
        StartBench(_cmbBench.SelectedIndex == 1);
      };
      _btnScan.Click += (_, _) => {
        if (_running == "scan") { StopRun(); return; }
        // In the mode list, index 1 is "Quick (sampled)", the reverse of the benchmark list, where
        // index 1 means the longer run.
        StartScan(_cmbMode.SelectedIndex == 1);
      };
      _btnRefreshSlow.Click += (_, _) => {
        if (_running == "refresh") { StopRun(); return; }
        // Passing true makes the refresh ask for confirmation before it writes anything.
        StartRefresh(true);
      };
      _btnWhole.Click += (_, _) => {
        if (_running == "whole") { StopRun(); return; }
        StartWhole(true);
      };
      _btnTrim.Click += (_, _) => StartTrim();
      _timer.Tick += (_, _) => OnTick();
      _deviceTimer.Tick += (_, _) => OnDevicesSettled();
      // The timer runs for the whole life of the window; while idle, OnTick only drains the log.
      _timer.Start();
      // Sets the idle colours, captions and enabled states before the window is first drawn.
      SetBusy("");
      // After the window appears: shrink it to the screen, open the requested tab if that index
      // exists, then list drives, which needs the handle for BeginInvoke.
      Shown += (_, _) => { FitToScreen(); if (_opt.Tab >= 0 && _opt.Tab < _tabs.TabCount) _tabs.SelectedIndex = _opt.Tab; RefreshDrives(); };
      // Closing cancels any running operation; its completion later checks IsDisposed and skips
      // the UI update.
      FormClosing += (_, _) => StopRun();
    }

    public static string Copyright {
      get {
        var a = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(typeof(MainForm).Assembly, typeof(AssemblyCopyrightAttribute));
        return string.IsNullOrWhiteSpace(a?.Copyright) ? "(C) SOLTAVEX.NET" : a.Copyright;
      }
    }

    internal static string VersionText {
      get {
        var v = typeof(MainForm).Assembly.GetName().Version;
        return v == null ? "v.1.0.0" : string.Format("v.{0}.{1}.{2}", v.Major, v.Minor, v.Build);
      }
    }

    /// <summary>
    /// Windows power API, called by SetBusy to keep the machine awake while a run is going.
    /// </summary>
    [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);

    // The window never comes up larger than the screen it is drawn on.
    void FitToScreen() {
      // Example: a 1366 x 728 working area and a 1180 x 840 window give 1180 x 728, placed at the
      // area's top edge because the vertical gap is 0.
      var work = Screen.FromControl(this).WorkingArea;
      // A window that already fits keeps the centred position from StartPosition.
      if (Width <= work.Width && Height <= work.Height) return;
      Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
      Location = new Point(work.X + (work.Width - Width) / 2, work.Y + (work.Height - Height) / 2);
    }

    // ----- UI construction -----

    Control BuildToolbar() {
      // Controls are placed at fixed 96-dpi coordinates; the constructor's Scale call enlarges
      // them with the rest of the form.
      var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
      int y = 8;
      var lbl = new Label { Text = "Drive:", Font = ToolFont, ForeColor = Ink, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
      lbl.SetBounds(8, y, 48, 28);
      p.Controls.Add(lbl);
      _cmbDrive.SetBounds(58, y + 1, 480, 28);
      p.Controls.Add(_cmbDrive);
      _btnRefresh.SetBounds(546, y, 86, 28);
      p.Controls.Add(_btnRefresh);
      _btnReport.SetBounds(638, y, 92, 28);
      p.Controls.Add(_btnReport);
      _btnTrim.SetBounds(736, y, 86, 28);
      p.Controls.Add(_btnTrim);
      _lblStatus.SetBounds(834, y + 4, 200, 22);
      _lblStatus.ForeColor = Color.FromArgb(90, 96, 106);
      _lblStatus.AutoEllipsis = true;
      p.Controls.Add(_lblStatus);
      p.Controls.Add(_support);

      // Arranging runs after scaling, so its own offsets are multiplied by the factor. The support
      // button hugs the right edge and the status label fills the gap up to it, never narrower
      // than 120 px.
      void Arrange(object sender, EventArgs e) {
        int w = _support.PreferredWidth;
        int g = (int)(8 * _dpiScale);
        _support.SetBounds(p.ClientSize.Width - w - g, (int)(y * _dpiScale), w, (int)(28 * _dpiScale));
        _lblStatus.Width = Math.Max(120, _support.Left - _lblStatus.Left - 12);
      }
      p.SizeChanged += Arrange;
      // Also arranging on handle creation gives the right layout before the first resize happens.
      p.HandleCreated += Arrange;
      return p;
    }

    Control BuildContent() {
      // The header card gets a fixed 96 px row and the tabs take the rest.
      var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
        Padding = new Padding(8, 0, 8, 4),
        RowStyles = { new RowStyle(SizeType.Absolute, 96), new RowStyle(SizeType.Percent, 100) } };
      _header.Margin = new Padding(0, 0, 0, 8);
      grid.Controls.Add(_header, 0, 0);

      _tabs.Margin = new Padding(0);
      _tabs.Font = TabFont;
      // Fixed size and owner drawing give every tab the same width, and each one is painted by
      // DrawTab.
      _tabs.SizeMode = TabSizeMode.Fixed;
      _tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
      _tabs.ItemSize = new Size(TabWidth, TabHeight);
      _tabs.DrawItem += DrawTab;
      _tabs.TabPages.Add(BuildSmartPage());
      _tabs.TabPages.Add(BuildBenchPage());
      _tabs.TabPages.Add(BuildScanPage());
      _tabs.TabPages.Add(BuildHistoryPage());
      _tabs.TabPages.Add(BuildLogPage());
      grid.Controls.Add(_tabs, 0, 1);
      return grid;
    }

    // A filled-in, single-color tab: white bold text on green for the open one,
    // with a darker bar above it. One straight band has no round corner to nag at.
    void DrawTab(object sender, DrawItemEventArgs e) {
      bool open = e.Index == _tabs.SelectedIndex;
      var area = e.Bounds;
      using (var b = new SolidBrush(open ? TabOpen : Color.FromArgb(214, 219, 227))) e.Graphics.FillRectangle(b, area);
      // The top bar is at least 3 px high, and thicker on scaled screens.
      if (open) using (var top = new SolidBrush(TabOpenEdge)) e.Graphics.FillRectangle(top, area.Left, area.Top, area.Width, Math.Max(3, (int)(3 * _dpiScale)));
      TextRenderer.DrawText(e.Graphics, _tabs.TabPages[e.Index].Text, TabFont, area,
        open ? Color.White : Color.FromArgb(70, 76, 88),
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    TabPage NewPage(string title) {
      // Each page takes the form's regular font so its contents do not inherit the bold tab font.
      return new TabPage(title) { BackColor = Plane, Padding = new Padding(8), Font = Font };
    }

    TabPage BuildSmartPage() {
      var page = NewPage("Health / SMART");
      var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
      // The SMART list takes 72 % of the width and the findings panel the remaining 28 %.
      split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
      split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
      _smartList.Columns.Add("ID", 44, HorizontalAlignment.Right);
      _smartList.Columns.Add("Attribute", 222);
      _smartList.Columns.Add("Value", 52, HorizontalAlignment.Right);
      _smartList.Columns.Add("Worst", 52, HorizontalAlignment.Right);
      _smartList.Columns.Add("Thresh.", 60, HorizontalAlignment.Right);
      _smartList.Columns.Add("Raw", 126, HorizontalAlignment.Right);
      _smartList.Columns.Add("Raw (hex)", 106, HorizontalAlignment.Right);
      _smartList.Columns.Add("Status", 122);
      _smartList.Margin = new Padding(0, 0, 8, 0);
      split.Controls.Add(_smartList, 0, 0);
      _findings.Margin = new Padding(0);
      split.Controls.Add(_findings, 1, 0);
      page.Controls.Add(split);
      return page;
    }

    TabPage BuildBenchPage() {
      var page = NewPage("Benchmark");
      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
      // A 42 px row of controls above the plot, which takes the rest of the page.
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

      var top = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
      _btnBench.Font = _cmbBench.Font = ToolFont;
      _btnBench.SetBounds(0, 2, 160, 32);
      // Item order matters: the click handler treats index 1 as the whole-disk run.
      _cmbBench.Items.AddRange(new object[] { "Quick (samples)", "Long (whole disk)" });
      _cmbBench.SelectedIndex = 0;
      // The list reuses TabWidth as its width, so it lines up with a tab.
      _cmbBench.SetBounds(168, 5, TabWidth, 26);
      _lblBench.SetBounds(350, 9, 700, 22);
      // Anchored on both sides, the label grows with the page, and AutoEllipsis cuts off long
      // lines.
      _lblBench.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      _lblBench.ForeColor = Ink;
      _lblBench.Text = BenchHint;
      top.Controls.Add(_btnBench);
      top.Controls.Add(_cmbBench);
      top.Controls.Add(_lblBench);
      layout.Controls.Add(top, 0, 0);

      _benchPlot.Margin = new Padding(0);
      _benchPlot.Title = "Transfer rate (MB/s, line)  /  access time (ms, dots)";
      layout.Controls.Add(_benchPlot, 0, 1);
      page.Controls.Add(layout);
      return page;
    }

    TabPage BuildScanPage() {
      var page = NewPage("Block test");
      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
      // Rows are the 68 px control block, the block map filling the middle and a 150 px speed
      // plot.
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));

      var top = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
      _btnScan.Font = _cmbMode.Font = _btnRefreshSlow.Font = ToolFont;
      _btnScan.SetBounds(0, 2, 160, 32);
      // Item order matters: the click handler treats index 1 as the quick run.
      _cmbMode.Items.AddRange(new object[] { "Full surface", "Quick (sampled)" });
      _cmbMode.SelectedIndex = 0;
      _cmbMode.SetBounds(168, 5, TabWidth, 26);
      _chkAuto.Font = ToolFont;
      _chkAuto.ForeColor = Ink;
      _chkAuto.SetBounds(350, 5, 270, 26);
      // Ticking the box opens a confirmation, and the box is cleared again unless the answer is
      // Yes.
      _chkAuto.CheckedChanged += (_, _) => OnAutoRefreshTicked();
      _btnRefreshSlow.SetBounds(626, 2, 200, 32);
      _progress.SetBounds(838, 8, 200, 20);

      _lblScan.SetBounds(2, 42, 600, 22);
      _lblScan.AutoEllipsis = true;
      // A second button line below the progress bar: the label keeps the room
      // it needs and ends where the button begins.
      _btnWhole.Font = ToolFont;
      _btnWhole.SetBounds(838, 37, 200, 29);

      top.Controls.Add(_chkAuto);
      top.Controls.Add(_btnWhole);
      // Example: with a 1200 px panel and progress at 838, the bar becomes 362 px wide, the 200 px
      // button starts at 1000, and the label ends 10 scaled px before it.
      top.SizeChanged += (_, _) => {
        _progress.Width = Math.Max(60, top.ClientSize.Width - _progress.Left);
        _btnWhole.Left = Math.Max(_progress.Left, top.ClientSize.Width - _btnWhole.Width);
        _lblScan.Width = Math.Max(100, _btnWhole.Left - _lblScan.Left - (int)(10 * _dpiScale));
      };
      _lblScan.ForeColor = Ink;
      _lblScan.Text = ScanHint;
      top.Controls.Add(_btnScan);
      top.Controls.Add(_btnRefreshSlow);
      top.Controls.Add(_cmbMode);
      top.Controls.Add(_progress);
      top.Controls.Add(_lblScan);
      layout.Controls.Add(top, 0, 0);

      _map.Margin = new Padding(0, 0, 0, 8);
      layout.Controls.Add(_map, 0, 1);
      _scanPlot.Margin = new Padding(0);
      _scanPlot.Title = ScanPlotTitle;
      layout.Controls.Add(_scanPlot, 0, 2);
      page.Controls.Add(layout);
      return page;
    }

    TabPage BuildHistoryPage() {
      var page = NewPage("History");
      _histList.Columns.Add("Date", 140);
      _histList.Columns.Add("What was done and found", 440);
      _histList.Columns.Add("Verdict", 90);
      _histList.Columns.Add("Realloc.", 76, HorizontalAlignment.Right);
      _histList.Columns.Add("Pending", 76, HorizontalAlignment.Right);
      _histList.Columns.Add("Life left", 80, HorizontalAlignment.Right);
      _histList.Columns.Add("Power-on", 96, HorizontalAlignment.Right);
      _histList.Columns.Add("Temp.", 100, HorizontalAlignment.Right);
      page.Controls.Add(_histList);
      return page;
    }

    // One row per recorded run, newest first, so the page always answers "is it
    // still getting worse?" without anyone reading the file by hand.
    void FillHistory() {
      _histList.BeginUpdate();
      _histList.Items.Clear();
      var drive = _drive;
      // With no drive the list is empty, so the explanation row below gets added.
      var rows = drive == null ? new List<HistoryRecord>() : StateOf(drive).History;
      if (rows.Count == 0) {
        // The first matching reason wins: no drive, then an image file, then a simulated drive
        // without an override folder, then history switched off.
        string reason = drive == null ? "No drive selected."
          : drive.IsFile ? "A file keeps no history."
          : drive.Demo != null && History.FolderOverride == null ? "Simulated drives keep no history."
          : !History.Enabled ? "The history is switched off - see the help (F1)."
          : "No records yet. They appear after the first test of this drive.";
        _histList.Items.Add(new ListViewItem(new[] { "", reason, "", "", "", "", "", "" }) { ForeColor = Muted });
      }
      for (int i = rows.Count - 1; i >= 0; i--) {
        var r = rows[i];
        // A missing value leaves the cell blank; a present one is shown with thousands separators
        // plus its unit.
        string Num(string key, string unit) { var v = r.Get(key); return v == null ? "" : v.Value.ToString("N0") + unit; }
        // The highest temperature of a run is shown when it was recorded; otherwise the single
        // reading is used.
        string temp = r.Get("tempMax") != null ? string.Format("{0:0} °C max", r.Get("tempMax")) : Num("temp", " °C");
        var item = new ListViewItem(new[] { r.Time.ToString("g"), History.Describe(r), r.Text("verdict"),
          Num("realloc", ""), Num("pending", ""), Num("life", " %"), Num("hours", " h"), temp });
        var older = i > 0 ? rows[i - 1] : null;
        // Each row is compared with the record just before it, so the very oldest row can never be
        // marked as grown.
        bool worse = older != null && History.Grew(older, r);
        // BAD rows turn red. A CAUTION verdict or grown error counters give a yellow row.
        if (r.Text("verdict") == "BAD") { item.BackColor = Color.FromArgb(250, 219, 216); item.ForeColor = Alarm; }
        else if (worse || r.Text("verdict") == "CAUTION") item.BackColor = Color.FromArgb(255, 240, 200);
        if (worse) item.SubItems[1].Text += "  -  error counters grew";
        _histList.Items.Add(item);
      }
      _histList.EndUpdate();
    }

    TabPage BuildLogPage() {
      var page = NewPage("Log");
      page.Controls.Add(_log);
      return page;
    }

    internal const string Website = "https://www.soltavex.net";

    Control BuildFooter() {
      var tiny = new Font("Segoe UI", 8f);
      var faint = Color.FromArgb(130, 136, 146);
      var bar = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 8) };
      var copy = new LinkLabel {
        // Docked right at its own width: Mono draws no text in a LinkLabel aligned to the right.
        Text = Copyright, Dock = DockStyle.Right, AutoSize = true,
        TextAlign = ContentAlignment.MiddleLeft, Font = tiny, ForeColor = faint,
        LinkColor = faint, ActiveLinkColor = faint, VisitedLinkColor = faint,
        LinkBehavior = LinkBehavior.HoverUnderline, LinkArea = SignatureLinkArea
      };
      copy.LinkClicked += (_, _) => OpenWebsite();
      bar.Controls.Add(copy);
      var version = new Label {
        Text = VersionText, Dock = DockStyle.Left, Width = 120,
        TextAlign = ContentAlignment.MiddleLeft, ForeColor = faint, Font = tiny
      };
      bar.Controls.Add(version);
      UpdateCheck.Attach(this, version);
      return bar;
    }

    /// <summary>
    /// Any failure to start the browser is shown as a warning instead of being thrown.
    /// </summary>
    static void OpenWebsite() {
      try { Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true }); }
      catch (Exception ex) { MessageBox.Show("Could not open " + Website + ".\r\n\r\n" + ex.Message, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// The link covers the text from the first case-insensitive match of a fixed marker word to the
    /// end; with no match the whole text is a link. Example: a marker at index 4 of a 20-character
    /// text gives LinkArea(4, 16).
    /// </summary>
    static LinkArea SignatureLinkArea {
      get {
        int at = Copyright.IndexOf("SOLTAVEX", StringComparison.OrdinalIgnoreCase);
        return at < 0 ? new LinkArea(0, Copyright.Length) : new LinkArea(at, Copyright.Length - at);
      }
    }

    /// <summary>
    /// Writes to the text box, so it runs on the UI thread; worker code puts its lines into
    /// _logQueue instead.
    /// </summary>
    void Log(string line) { _log.AppendText(string.Format("{0:HH:mm:ss}  {1}\r\n", DateTime.Now, line)); }

    protected override void WndProc(ref Message m) {
      // The base handler runs first, so normal message handling does not depend on the check
      // below.
      base.WndProc(ref m);
      if (m.Msg != WM_DEVICECHANGE) return;
      // 0x8000 device arrival, 0x8004 removal, 0x0007 the device tree changed.
      int kind = m.WParam.ToInt32();
      // Any other device-change kind, such as a configuration query, is ignored.
      bool relevant = kind == 0x8000 || kind == 0x8004 || kind == 0x0007;
      if (!relevant) return;
      // One plug-in can send a whole run of these messages and the new volume
      // shows up a moment after the drive does, so every one restarts a short
      // wait and there is one rescan, after the last of them.
      _deviceTimer.Stop();
      _deviceTimer.Start();
    }

    // The drives are then listed again without anyone having to press Refresh.

    readonly System.Windows.Forms.Timer _deviceTimer = new System.Windows.Forms.Timer { Interval = 1500 };
    /// <summary>
    /// Set when a rescan came due while a run held the drive; Start's completion handler performs
    /// it and clears the flag.
    /// </summary>
    bool _refreshPending;

    void OnDevicesSettled() {
      // Stopping the timer makes it fire once per burst instead of every 1.5 s.
      _deviceTimer.Stop();
      if (_running.Length > 0) _refreshPending = true;
      else RefreshDrives(auto: true);
    }

    void RefreshDrives(bool auto = false) {
      // No listing during a run, and that includes F5 and the Refresh button.
      if (_running.Length > 0) return;
      // An automatic rescan leaves the status text and the button alone, so it stays out of the
      // way.
      if (!auto) { _lblStatus.Text = "Looking for drives..."; _btnRefresh.Enabled = false; }
      // Enumeration runs on a worker task so that slow device queries do not freeze the window.
      Task.Run(() => {
        var list = new List<DriveInfoEx>();
        try {
          // Demo mode replaces real drives with simulated ones; a file given on the command line
          // is added either way.
          if (_opt.Demo) list.AddRange(DemoProfile.Drives());
          else list.AddRange(DriveEnumerator.List(m => _logQueue.Enqueue(m)));
          if (_opt.File.Length > 0) list.Add(DriveEnumerator.FromFile(_opt.File));
        } catch (Exception ex) { _logQueue.Enqueue("Drive listing failed: " + ex.Message); }
        // The window may have closed while the drives were listed; then nothing is marshalled
        // back.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() => {
          // The same check again here: this runs a moment later, and a test may
          // have started meanwhile; the rescan then waits until it ends.
          if (_running.Length > 0) { _refreshPending = true; return; }
          var before = _cmbDrive.Items.Cast<DriveInfoEx>().Select(d => d.Key).ToList();
          var keys = list.Select(d => d.Key).ToList();
          // The plug-in messages cannot tell a connection from a disconnection,
          // and find drives that were already there, so this is the one place
          // that can say what actually changed since the last look.
          if (auto && before.SequenceEqual(keys)) return;

          // The current drive is reselected by key, so a rescan does not jump to another drive.
          string keep = _drive?.Key ?? "";
          var added = list.Where(d => !before.Contains(d.Key)).ToList();
          if (auto) {
            foreach (var d in added) Log("Drive connected: " + d);
            foreach (DriveInfoEx d in _cmbDrive.Items) if (!keys.Contains(d.Key)) Log("Drive removed: " + d);
            // After a plug-in the newest added drive is selected. Example: drives A and B listed,
            // C added, so C is shown.
            if (added.Count > 0) keep = added[added.Count - 1].Key;
          }
          _cmbDrive.BeginUpdate();
          _cmbDrive.Items.Clear();
          foreach (var d in list) _cmbDrive.Items.Add(d);
          _cmbDrive.EndUpdate();
          _btnRefresh.Enabled = true;
          Log(string.Format("{0} drive(s) found", list.Count) + (_opt.Demo ? " (simulated - /demo)" : "") + ".");
          if (list.Count == 0) { _lblStatus.Text = "No drives found."; SelectDrive(null); return; }
          int pick = list.FindIndex(d => d.Key == keep);
          // The command-line drive index applies only to a manual listing; otherwise the first
          // drive is taken.
          if (pick < 0) pick = !auto && _opt.Drive >= 0 && _opt.Drive < list.Count ? _opt.Drive : 0;
          // Setting the index it already has raises no change event, so SelectDrive is called
          // directly to read SMART again.
          if (_cmbDrive.SelectedIndex == pick) SelectDrive(list[pick]); else _cmbDrive.SelectedIndex = pick;
        }));
      });
    }

    /// <summary>
    /// Creates the state on first use, so every caller gets a non-null DriveState for any drive
    /// key.
    /// </summary>
    DriveState StateOf(DriveInfoEx d) {
      DriveState s;
      if (!_states.TryGetValue(d.Key, out s)) _states[d.Key] = s = new DriveState();
      return s;
    }

    /// <summary>
    /// Shows the cached results at once, then reads SMART and the history on a worker task and
    /// updates the screen when they arrive.
    /// </summary>
    void SelectDrive(DriveInfoEx d) {
      // Switching drives never carries the automatic refresh over to the new
      // one. Unticking it here cannot loop: the handler returns at once when
      // the box is not ticked.
      if (_drive != d) _chkAuto.Checked = false;
      _drive = d;
      if (d == null) {
        _header.Show(null, null, false);
        _findings.Show(null, "");
        _smartList.Items.Clear();
        ShowBench(null);
        ShowScan(null);
        FillHistory();
        return;
      }
      var state = StateOf(d);
      // Both plots take the drive size so positions on the surface can be turned into bytes.
      _benchPlot.DriveSize = _scanPlot.DriveSize = d.Size;
      ShowBench(state.Bench);
      ShowScan(state.Scan);
      _header.Show(d, state.Health, true);
      _lblStatus.Text = "Reading SMART...";
      Task.Run(() => {
        var smart = SmartReader.Read(d);
        var hist = History.Load(d);
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() => {
          state.Smart = smart;
          Log(smart.Available
            ? string.Format("{0}: SMART read through {1}, {2} values.", d.Model, smart.Source, smart.Attributes.Count)
            : d.Model + ": no SMART - " + smart.Error);
          foreach (var t in smart.Trace) Log("    " + t);
          // History is loaded once per drive, so later SMART reads do not replace the in-memory
          // list that already holds rows appended this session.
          if (!state.HistoryLoaded) {
            // PastCount marks how many records came before this session; Judge compares only with
            // those.
            state.History = hist; state.PastCount = hist.Count; state.HistoryLoaded = true;
            if (hist.Count > 0) Log(string.Format("{0}: {1} record(s) in the history, the last from {2:g}.", d.Model, hist.Count, hist[hist.Count - 1].Time));
          }
          // Health is judged even if the user moved on, because the result belongs to this drive's
          // state.
          state.Health = Judge(d, state);
          if (smart.Available) {
            var row = History.Snapshot("check", smart, state.Health);
            // A plain check row is saved only when History.WorthChecking accepts it.
            if (History.WorthChecking(state.History, row)) Save(d, state, row);
          }
          // Screen updates and the next automation step happen only while this drive is still the
          // one shown.
          if (_drive != d) return;
          Reevaluate();
          _lblStatus.Text = "Ready.";
          UpdateRefreshButton();
          // Command-line steps begin once the first SMART read of the selected drive is done.
          AutoStep();
        }));
      });
    }

    // The drive's own figures and this one test, plus how the drive has looked so
    // far - an error counter that went up since the last record is in the verdict.
    static HealthReport Judge(DriveInfoEx d, DriveState state) {
      // Evaluates once without history, and a second time with the trend added when earlier
      // records show a change.
      var report = HealthEvaluator.Evaluate(d, state.Smart, state.Bench, state.Scan);
      // Min guards against PastCount exceeding the records actually in the list.
      int prior = Math.Min(state.PastCount, state.History.Count);
      if (prior == 0) return report;
      // Only records from earlier sessions count. Example: PastCount 3 with 5 rows in the list
      // uses rows 0 to 2 against a snapshot of now.
      var trend = History.Trend(state.History.GetRange(0, prior), History.Snapshot("now", state.Smart, report), state.Scan);
      // An empty trend keeps the first evaluation, which avoids evaluating the same data twice.
      return trend.Count == 0 ? report : HealthEvaluator.Evaluate(d, state.Smart, state.Bench, state.Scan, trend);
    }

    // The row goes to the drive's own file and into the open list, so the list
    // on screen agrees with the file without rereading it.
    void Save(DriveInfoEx d, DriveState state, HistoryRecord row) {
      // Drives that History.Applies rejects keep no records, and the call simply returns.
      if (!History.Applies(d)) return;
      // A save can come before SelectDrive has loaded the history, so the file is read here first
      // to keep the list and PastCount in order.
      if (!state.HistoryLoaded) { state.History = History.Load(d); state.PastCount = state.History.Count; state.HistoryLoaded = true; }
      string problem = History.Append(d, state.History, row);
      // An empty string means the row was written; anything else is logged, and the run goes on.
      if (problem.Length > 0) Log("The history could not be saved: " + problem);
      if (_drive == d) FillHistory();
    }

    // The result of a run, added to the drive's history.
    void Record(string what, DriveInfoEx d) {
      if (!History.Applies(d)) return;
      var state = StateOf(d);
      var row = History.Snapshot(what, state.Smart, state.Health);
      if (what == "scan") {
        // A block test that read no blocks leaves no record.
        if (state.Scan == null || state.Scan.BlocksDone == 0) return;
        History.AddScan(row, state.Scan);
      }
      else if (what == "bench") {
        // A benchmark with no positive average speed leaves no record.
        if (state.Bench == null || state.Bench.Speed().Avg <= 0) return;
        History.AddBench(row, state.Bench);
      }
      else if (what == "refresh" || what == "whole") {
        // && binds tighter than ||: it returns when there is no result, or when nothing was done
        // and nothing aborted. Example: Done 0 with an abort message is still recorded.
        if (_refresh == null || _refresh.Done == 0 && _refresh.Aborted.Length == 0) return;
        History.AddRefresh(row, _refresh);
      }
      else if (what == "trim") {
        // TRIM rows keep the volumes it ran on and whether it succeeded.
        row.S["volumes"] = d.Letters;
        row.N["trimOk"] = _trimOk ? 1 : 0;
      }
      else return;
      Save(d, state, row);
    }

    /// <summary>
    /// Judges the selected drive again and redraws every view that depends on that verdict.
    /// </summary>
    void Reevaluate() {
      if (_drive == null) return;
      var state = StateOf(_drive);
      state.Health = Judge(_drive, state);
      _header.Show(_drive, state.Health, false);
      // The findings name the SMART source only when SMART data was actually read.
      _findings.Show(state.Health, state.Smart != null && state.Smart.Available ? state.Smart.Source : "");
      FillSmartList(state.Smart);
      FillHistory();
    }

    void FillSmartList(SmartData smart) {
      // Negative numbers mean the value does not exist and show as a blank cell.
      string Num(int v) { return v < 0 ? "" : v.ToString(); }
      _smartList.BeginUpdate();
      _smartList.Items.Clear();
      if (smart != null && smart.Available) {
        foreach (var a in smart.Attributes) {
          // Each level maps to a word, and an unknown level leaves Status empty before any note is
          // added.
          string status = a.Level == Level.Bad ? "BAD" : a.Level == Level.Caution ? "Caution" : a.Level == Level.Good ? "OK" : "";
          if (a.Note.Length > 0) status += " - " + a.Note;
          var row = new ListViewItem(new[] {
            a.Id > 0 ? a.Id.ToString() : "", a.Name, Num(a.Current), Num(a.Worst), Num(a.Threshold),
            a.RawText, a.Id > 0 ? a.Raw.ToString("X12") : "", status
          });
          if (a.Level == Level.Bad) { row.BackColor = Color.FromArgb(250, 219, 216); row.ForeColor = Alarm; }
          else if (a.Level == Level.Caution) row.BackColor = Color.FromArgb(255, 240, 200);
          _smartList.Items.Add(row);
        }
      } else {
        // Before the read finishes there is no data object and the row reads "Reading..."; after a
        // failed read it shows the error.
        var row = new ListViewItem(new[] { "", smart == null ? "Reading..." : smart.Error, "", "", "", "", "", "" });
        row.ForeColor = Muted;
        _smartList.Items.Add(row);
      }
      _smartList.EndUpdate();
    }

    /// <summary>
    /// Records the running operation and sets every control to match it; an empty name means idle.
    /// </summary>
    void SetBusy(string what) {
      _running = what;
      bool busy = what.Length > 0;
      // The drive list, the mode pickers and the auto-refresh box stay locked for the whole run,
      // so its target cannot change.
      _btnRefresh.Enabled = _cmbDrive.Enabled = _cmbMode.Enabled = _cmbBench.Enabled = _chkAuto.Enabled = !busy;
      // The running operation's button stays enabled so it can act as Stop.
      _btnBench.Enabled = !busy || what == "bench";
      _btnScan.Enabled = !busy || what == "scan";
      _btnBench.Text = what == "bench" ? "Stop" : "Start benchmark";
      _btnScan.Text = what == "scan" ? "Stop" : "Start block test";
      // The idle state is plain and green. Whichever test is running is red, and
      // every other button - and the whole drive picker - goes grey and still.
      foreach (var (button, name) in new[] { (_btnBench, "bench"), (_btnScan, "scan") }) {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.ForeColor = Color.White;
        button.BackColor = what == name ? StopRed : (busy ? ButtonOff : StartGreen);
      }
      _btnRefreshSlow.Text = what == "refresh" ? "Stop" : RefreshCaption;
      _btnWhole.Text = what == "whole" ? "Stop" : WholeCaption;
      UpdateRefreshButton();
      // Stays awake for the whole test: a sleeping PC cuts the work off.
      SetThreadExecutionState(busy ? (0x80000000 | 0x1) : 0x80000000);
    }

    // ----- tests -----

    // Benchmark, block test and TRIM each read or write the disk again. Starting a
    // second one before the first finishes spends the drive's time on two things at
    // once, so until a run ends there is only "Stop" and the result it has so far.

    void StartBench(bool whole) {
      // Ignored without a drive or while anything runs.
      if (_drive == null || _running.Length > 0) return;
      var d = _drive;
      var state = StateOf(d);
      // The result object goes into the drive state before the run starts, so OnTick can draw
      // partial results.
      var res = state.Bench = new BenchResult { Whole = whole };
      // The sampler writes its readings into the benchmark result's temperature record.
      var temp = _sampler = new TempSampler(d, res.Temp);
      // The work runs inside WithSource on a worker task; the second action logs the summary on
      // the UI thread after a successful run.
      Start("bench", d, "Benchmark running...", () =>
        WithSource(d, src => DiskTests.RunBenchmark(src, res, whole, _cts.Token, _logQueue, temp)),
        () => { var sp = res.Speed(); Log(res.Aborted.Length > 0 ? "Benchmark aborted: " + res.Aborted
          : string.Format("Benchmark {0} in {1}: {2:0.0} / {3:0.0} / {4:0.0} MB/s (min/avg/max), access {5:0.00} ms, {6} error(s).",
              res.Completed ? "finished" : "stopped", Fmt.Duration(res.Seconds), sp.Min, sp.Avg, sp.Max, res.AccessAvg(), res.Errors)
            + (res.Temp.Range.Length > 0 ? " Temperature " + res.Temp.Range + "." : "")); });
      Log("Benchmark (" + (whole ? "long, whole disk" : "quick, sampled") + ") started on " + d.Model + ".");
    }

    void StartScan(bool quick) {
      if (_drive == null || _running.Length > 0) return;
      var d = _drive;
      var state = StateOf(d);
      var res = state.Scan = new ScanResult();
      // A new test hides the note of an earlier whole-drive refresh, so the label shows the test's
      // own line.
      state.WholeNoteShown = false;
      var temp = _sampler = new TempSampler(d, res.Temp);
      // Clears any leftover request so the new test does not pause for it at once.
      _refreshWanted = false;
      // Auto refresh needs the box ticked and a drive that DiskRefresh does not refuse; the local
      // copy keeps the starting choice for the final message.
      bool auto = _autoRefresh = _chkAuto.Checked && DiskRefresh.Refusal(d).Length == 0;
      Start("scan", d, "Block test running...", () =>
        WithSource(d, src => {
          // The callback refreshes when a manual request waits, or when auto mode has gathered
          // AutoBatch slow blocks. Example: seven pending blocks keep the test reading, and the
          // eighth triggers a refresh of all eight.
          DiskTests.RunScan(src, res, quick, _cts.Token, _logQueue, () => {
            if (_refreshWanted || (_autoRefresh && res.PendingSlowCount >= AutoBatch)) {
              // The request flag is cleared before the refresh starts.
              _refreshWanted = false; RefreshInScan(d, res);
            }
          }, temp);
          // Any slow block still left when the test ends is refreshed too, so a
          // finished test never leaves a known-slow block unattended.
          if (_autoRefresh && res.Completed && res.PendingSlowCount > 0) RefreshInScan(d, res);
        }),
        () => {
          Log(res.Aborted.Length > 0 ? "Block test aborted: " + res.Aborted
            : string.Format("Block test {0}: {1:N0} blocks in {2}, ", res.Completed ? "finished" : "stopped", res.BlocksDone, Fmt.Duration(res.Seconds))
              + string.Format("{0} unreadable, {1} very slow.", res.Errors, res.Buckets[(int)Band.VerySlow])
              + (res.Temp.Range.Length > 0 ? " Temperature " + res.Temp.Range + "." : ""));
          // With auto refresh on and a completed test that refreshed nothing, the log says that no
          // writes took place.
          if (auto && res.Completed && res.Refreshed.Total == 0)
            Log(string.Format("No block took {0} ms or more - nothing was refreshed, nothing was written to the drive.", ScanResult.Limits[1]));
        });
      Log("Block test (" + (quick ? "quick" : "full surface") + (_autoRefresh ? ", refreshing slow blocks" : "") + ") started on " + d.Model + ".");
    }

    // ----- refreshing a block in place -----

    volatile bool _refreshWanted;
    /// <summary>
    /// Number of pending slow blocks that triggers an automatic refresh during a block test.
    /// </summary>
    const int AutoBatch = 8;
    /// <summary>
    /// Read by the scan worker; RefreshInScan clears it after an aborted refresh, which stops
    /// further automatic batches.
    /// </summary>
    volatile bool _autoRefresh;

    void StartRefresh(bool ask) {
      // Returns with no drive, with a run other than a block test, with a request already waiting,
      // or while a refresh is under way.
      if (_drive == null || _running.Length > 0 && _running != "scan" || _running == "scan" && _refreshWanted || _refreshActive) return;
      var d = _drive;
      var scan = StateOf(d).Scan;
      if (scan == null || scan.PendingSlowCount == 0) return;
      // Without a question, used by automation, only an image file is written to; a real drive
      // always needs a Yes.
      if (!ask && !d.IsFile) return;

      string refused = DiskRefresh.Refusal(d);
      if (refused.Length > 0) { MessageBox.Show(this, refused, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

      // The list is taken before the question so the dialog can show the block count and total
      // size.
      var blocks = scan.PendingSlow();
      if (ask) {
        long bytes = blocks.Sum(b => b.Bytes);
        string locked = d.Letters.Length > 0 ? "\r\n-  Volumes on the drive (" + d.Letters + ") are locked meanwhile - close everything that uses them." : "";
        string question = string.Format("Refresh {0:N0} slow block(s) ({1}) on {2}?\r\n\r\n", blocks.Length, Fmt.Size(bytes), d.Model)
          + "Each block is read and the same data is written back, so the drive stores it anew. The data does not change, but THIS WRITES TO THE DRIVE.\r\n\r\n"
          + "-  Back up anything important first.\r\n-  Do not unplug the drive or switch the PC off while it runs." + locked;
        if (MessageBox.Show(this, question, "DiskProbe - refresh slow blocks", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
      }
      // The drive can have been switched or the test started while the question
      // was on screen; then nothing is run over a drive nobody pointed this at.
      if (_drive != d || StateOf(d).Scan != scan) return;

      // During a block test the request waits for the next spot where the test is
      // not reading, so the two never fight over the drive's heads.
      if (_running == "scan") {
        _refreshWanted = true;
        Log("Refresh of the slow blocks found so far requested; the block test pauses for it.");
        UpdateRefreshButton();
        return;
      }
      // The guard at the top already allows only idle or a running scan, so this is reached when
      // idle; the check keeps that true.
      if (_running.Length > 0) return;

      // The list is read again after the dialog so the run uses the blocks pending at this moment.
      blocks = scan.PendingSlow();
      if (blocks.Length == 0) return;
      var res = _refresh = new RefreshResult { Total = blocks.Length };
      Start("refresh", d, "Refreshing slow blocks...",
        () => DiskRefresh.Run(d, blocks, res, _cts.Token, _logQueue),
        () => {
          // The result is added to the scan's totals, which keeps the refreshed count and the
          // label's note up to date.
          scan.RefreshedCount += res.Done; scan.Refreshed.Add(res); scan.RefreshNote = "Refresh: " + scan.Refreshed.Summary();
          Log("Refresh " + (res.Aborted.Length > 0 ? "aborted" : res.Stopped ? "stopped" : "finished")
            + " in " + Fmt.Duration(res.Seconds) + ": " + res.Summary() + " Run the block test again to see the result.");
          if (res.Aborted.Length > 0) MessageBox.Show(this, res.Aborted, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
      Log(string.Format("Refresh of {0:N0} slow block(s) started on {1}.", blocks.Length, d.Model));
    }

    // The whole drive, for a drive that is sluggish all over or one that lay in a
    // drawer too long. Three times the work of a full block test.

    void StartWhole(bool ask) {
      // Rewrites every block of the drive with its own data, after a confirmation unless
      // automation calls it for an image file.
      if (_drive == null || _running.Length > 0) return;
      var d = _drive;
      if (!ask && !d.IsFile) return;
      string refused = DiskRefresh.Refusal(d);
      if (refused.Length > 0) { MessageBox.Show(this, refused, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
      if (ask) {
        string locked = d.Letters.Length > 0 ? "\r\n-  Volumes on the drive (" + d.Letters + ") are locked meanwhile - close everything that uses them." : "";
        string text = "Rewrite every block of " + d.Model + " (" + Fmt.Size(d.Size) + ") with its own data?\r\n\r\n"
          + "Each block is read, written back unchanged and read again to check, so the drive stores all of it anew. It is "
          + "meant for a drive whose old data reads slowly all over, or one that lay unpowered for a long time. The data does "
          + "not change, but THIS WRITES TO THE WHOLE DRIVE.\r\n\r\n"
          + "-  Back up anything important first.\r\n-  It takes about three times as long as a full block test - hours on a large drive.\r\n"
          + "-  On an SSD it uses up one full drive write of its endurance.\r\n-  Do not unplug the drive or switch the PC off while it runs. Stop works between blocks." + locked;
        if (MessageBox.Show(this, text, "DiskProbe - refresh the whole drive", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The drive may have changed, or a run may have started, while the question was open.
        if (_drive != d || _running.Length > 0) return;
      }
      var state = StateOf(d);
      // Whole is set and no block list is given: DiskRefresh.Run receives null for the blocks and
      // covers the whole drive.
      var res = _refresh = new RefreshResult { Whole = true };
      state.WholeNote = "";
      Start("whole", d, "Refreshing the whole drive...",
        () => DiskRefresh.Run(d, null, res, _cts.Token, _logQueue),
        () => {
          // The note is kept in the drive state so the label can show it again after switching
          // drives.
          state.WholeNote = "Whole drive refresh: " + res.Summary();
          state.WholeNoteShown = true;
          Log("Refresh of the whole drive " + (res.Aborted.Length > 0 ? "aborted" : res.Stopped ? "stopped" : "finished") + " in " + Fmt.Duration(res.Seconds) + ": " + res.Summary());
          if (res.Aborted.Length > 0) MessageBox.Show(this, res.Aborted, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });
      Log("Refresh of the whole drive started on " + d.Model + ".");
    }

    /// <summary>
    /// True while RefreshInScan runs on the scan worker; it blocks further refresh requests and
    /// switches the block test label to refresh progress.
    /// </summary>
    volatile bool _refreshActive;

    /// <summary>
    /// Runs TRIM on the drive's volumes after a confirmation. Refusals from TrimRunner are shown
    /// and nothing starts.
    /// </summary>
    void StartTrim() {
      if (_drive == null || _running.Length > 0) return;
      var d = _drive;
      string refused = TrimRunner.Refusal(d);
      if (refused.Length > 0) { MessageBox.Show(this, refused, "DiskProbe - TRIM", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
      string warn = "Run TRIM on " + d.Letters + " (" + d.Model + ")?\r\n\r\n"
        + "Windows tells the drive which blocks hold no files, so the SSD can clear them in advance and keep writing fast. Your files are not touched.\r\n\r\n"
        + "-  Deleted files on these volumes can no longer be recovered afterwards.\r\n-  It takes from a few seconds to a few minutes."
        + (TrimRunner.WindowsTrimOn() ? "" : "\r\n-  Note: TRIM is switched off in Windows (DisableDeleteNotify = 1), so this run may do nothing.");
      if (MessageBox.Show(this, warn, "DiskProbe - TRIM", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
      // Checked again after the dialog, because a run may have started or the drive changed
      // meanwhile.
      if (_drive != d || _running.Length > 0) return;
      // Written by the worker and read in the completion, which Start runs only after the work has
      // returned.
      bool ok = false;

      Start("trim", d, "Running TRIM...",
        () => { ok = TrimRunner.Run(d, _cts.Token, _logQueue); },
        () => { _trimOk = ok;
          Log(ok ? "TRIM finished on " + d.Letters + "." : "TRIM did not complete - see the lines above.");
          _doneStatus = ok ? "TRIM finished on " + d.Letters + "." : "TRIM did not complete - see the Log tab."; });
      Log("TRIM started on " + d.Letters + " (" + d.Model + ").");
    }

    // The option acts on the drive shown when it is ticked, not on whichever
    // drive is selected later - the warning names that drive, so it must never
    // end up aimed at another one.
    void OnAutoRefreshTicked() {
      // Unticking needs no confirmation and does nothing here.
      if (!_chkAuto.Checked) return;
      if (_drive == null) { _chkAuto.Checked = false; return; }
      string refused = DiskRefresh.Refusal(_drive);
      if (refused.Length > 0) { _chkAuto.Checked = false; MessageBox.Show(this, refused, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
      string locked = _drive.Letters.Length > 0 ? "\r\n-  Volumes on the drive (" + _drive.Letters + ") are locked while it writes - close everything that uses them." : "";
      string text = "Refresh slow blocks on " + _drive.Model + " during the block test?\r\n\r\n"
        + "Whenever the test finds blocks that took 100 ms or more, it pauses, reads them and writes the same data back, then carries on. The data does not change, but THIS WRITES TO THE DRIVE.\r\n\r\n"
        + "-  Back up anything important first.\r\n-  Do not unplug the drive or switch the PC off while the test runs." + locked;
      if (MessageBox.Show(this, text, "DiskProbe - refresh slow blocks", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        _chkAuto.Checked = false;
    }

    // The refresh button is on when there are slow blocks to refresh and nothing
    // else is in the way, and stays on as "Stop" while a refresh runs.
    void UpdateRefreshButton() {
      // There is something to refresh only on a real drive (not simulated) whose last block test
      // left slow blocks.
      bool has = _drive != null && _drive.Demo == null && (StateOf(_drive).Scan?.PendingSlowCount ?? 0) > 0;
      // A block test still counts as idle for this button unless a refresh is already requested or
      // running inside it.
      bool idle = _running.Length == 0 || (_running == "scan" && !_refreshWanted && !_refreshActive);
      _btnRefreshSlow.Enabled = _running == "refresh" || (idle && has);
      _btnWhole.Enabled = _running == "whole" || (_running.Length == 0 && _drive != null && _drive.Demo == null);
      _btnTrim.Enabled = _running.Length == 0 && _drive != null;
    }

    // Run in the middle of a block test, and only then - a refresh during a
    // benchmark would throw off the numbers the benchmark is measuring.
    void RefreshInScan(DriveInfoEx d, ScanResult scan) {
      var blocks = scan.PendingSlow();
      if (blocks.Length == 0) return;
      var res = new RefreshResult { Total = blocks.Length };
      _refresh = res;
      // The finally block clears the flag even when the refresh throws, so the test label and the
      // button do not stay stuck.
      _refreshActive = true;
      try { DiskRefresh.Run(d, blocks, res, _cts.Token, _logQueue); }
      finally { _refreshActive = false; }
      scan.RefreshedCount += res.Done; scan.Refreshed.Add(res); scan.RefreshNote = "Refresh: " + scan.Refreshed.Summary();
      // After an abort, no further automatic batches run for the rest of this test.
      if (res.Aborted.Length > 0) _autoRefresh = false;
      // Runs on a worker, so the line goes through the queue and not through Log.
      _logQueue.Enqueue("Refresh during the block test " + (res.Aborted.Length > 0 ? "aborted" : res.Stopped ? "stopped" : "finished")
        + " in " + Fmt.Duration(res.Seconds) + ": " + res.Summary() + " The test continues.");
      // The message box is marshalled to the UI thread and shown only while the window still
      // exists.
      if (res.Aborted.Length > 0 && !IsDisposed && IsHandleCreated) BeginInvoke(new Action(() =>
        MessageBox.Show(this, res.Aborted, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
    }

    /// <summary>
    /// Opens the drive with 1 MiB blocks for the length of body and publishes the source so StopRun
    /// can cancel it; the field is reset before the source is disposed.
    /// </summary>
    void WithSource(DriveInfoEx d, Action<BlockSource> body) {
      using (var src = BlockSource.Open(d, 1024 * 1024)) {
        _source = src;
        try { body(src); } finally { _source = null; }
      }
    }

    /// <summary>
    /// Marks the run busy, starts work on a worker task, then on the UI thread calls done, judges
    /// health, records history and takes the next automation step.
    /// </summary>
    void Start(string what, DriveInfoEx d, string status, Action work, Action done) {
      _cts = new CancellationTokenSource();
      SetBusy(what);
      _lblStatus.Text = status;
      _doneStatus = "Ready.";
      _opClock.Restart();
      // Only the benchmark and the block test sample the temperature.
      if (what != "bench" && what != "scan") _sampler = null;
      Task.Run(() => {
        string error = "";
        // An exception ends the run and becomes the message shown instead of the done summary.
        try { work(); } catch (Exception ex) { error = ex.Message; }
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() => {
          // Idle first, so the done action, Record and AutoStep all see no run in progress.
          SetBusy("");
          // Draining now puts the worker's lines in the log before the summary line.
          DrainLog();
          if (error.Length > 0) {
            Log("Test failed: " + error);
            MessageBox.Show(this, error, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          } else done();
          var state = StateOf(d);
          // The sampler's last reading came during the run, so it is the
          // freshest SMART data there is.
          if (_sampler?.Latest != null) state.Smart = _sampler.Latest;
          _sampler = null;
          state.Health = Judge(d, state);
          // A failed run leaves no history row.
          if (error.Length == 0) Record(what, d);
          // Views are redrawn only when the finished drive is still the one shown.
          if (_drive == d) { ShowBench(state.Bench); ShowScan(state.Scan); Reevaluate(); }
          _lblStatus.Text = _doneStatus;
          // The next command-line step is taken here, which is why steps follow one another.
          AutoStep();
          // A drive change that came in while the test ran is handled now, so it
          // is not left waiting for another message.
          if (_refreshPending && _running.Length == 0) { _refreshPending = false; RefreshDrives(auto: true); }
        }));
      });
    }

    /// <summary>
    /// Cancels the token that the work checks and also the open source, which interrupts a read in
    /// progress.
    /// </summary>
    void StopRun() {
      _cts?.Cancel();
      _source?.Cancel();
    }

    /// <summary>
    /// Drains the log, then redraws the progress of whatever is running on the selected drive.
    /// </summary>
    void OnTick() {
      DrainLog();
      if (_running.Length == 0 || _drive == null) return;
      var state = StateOf(_drive);
      if (_running == "bench") { ShowBench(state.Bench); return; }
      if (_running == "refresh" && _refresh != null) {
        var r = _refresh;
        // Integer progress in tenths of a percent. Example: 3 of 8 blocks gives 3 * 1000 / 8 =
        // 375, shown as 37.5 %.
        _progress.Value = r.Total > 0 ? Math.Min(1000, r.Done * 1000 / r.Total) : 0;
        _lblScan.Text = string.Format("Refreshing slow blocks: {0:N0} / {1:N0}", r.Done, r.Total);
        return;
      }
      if (_running == "whole" && _refresh != null) {
        var r = _refresh;
        // The whole-drive refresh measures progress in bytes, not blocks.
        double f = r.BytesTotal > 0 ? (double)r.BytesDone / r.BytesTotal : 0;
        _progress.Value = (int)Math.Max(0, Math.Min(1000, f * 1000));
        string text = string.Format("Refreshing the whole drive: {0:0.0} %   at {1}", f * 100, Fmt.Size(r.BytesDone));
        // Remaining time is elapsed / f * (1 - f). Example: 600 s at 25 % leaves 1800 s. Below 0.1
        // % no estimate is shown.
        if (f > 0.001) text += "   remaining " + Fmt.Duration(_opClock.Elapsed.TotalSeconds / f * (1 - f));
        if (r.Skipped > 0) text += string.Format("   -   {0:N0} unreadable left alone", r.Skipped);
        _lblScan.Text = text;
        return;
      }
      if (_running == "scan") {
        ShowScan(state.Scan);
        // While a refresh runs inside the test, the label shows its count instead of the test's
        // own line.
        if (_refreshActive && _refresh != null)
          _lblScan.Text = string.Format("Block test paused - refreshing slow blocks: {0:N0} / {1:N0}", _refresh.Done, _refresh.Total);
      }
    }

    void DrainLog() { string line; while (_logQueue.TryDequeue(out line)) Log(line); }

    /// <summary>
    /// Draws the benchmark plot and summary line, or the hint when there is no result.
    /// </summary>
    void ShowBench(BenchResult res) {
      if (res == null) {
        _benchPlot.Head = "";
        _benchPlot.SetData(new PointF[0], null);
        _lblBench.Text = BenchHint;
        return;
      }
      var sp = res.Speed();
      double access = res.AccessAvg();
      _benchPlot.Head = sp.Avg > 0 ? string.Format("{0:0.0} MB/s avg", sp.Avg) : "";
      _benchPlot.SetData(res.Transfer(), res.Access());
      string text = sp.Avg > 0
        ? string.Format("Min {0:0.0}   Avg {1:0.0}   Max {2:0.0} MB/s", sp.Min, sp.Avg, sp.Max)
        : "Starting...";
      // IOPS follows from the average access time. Example: 0.25 ms gives 1000 / 0.25 = 4000.
      if (access > 0) text += string.Format("      Access {0:0.00} ms  ({1:N0} IOPS)", access, 1000.0 / access);
      if (res.Temp.Range.Length > 0) text += "      " + res.Temp.Range;
      if (res.Errors > 0) text += string.Format("      {0} read error(s)", res.Errors);
      if (_running == "bench") {
        text += string.Format("      {0:0.0} %", res.Progress * 100);
        // The remaining time appears only on a whole-disk run past 0.2 % and 3 s, because earlier
        // estimates jump around too much.
        if (res.Whole && res.Progress > 0.002 && res.Seconds > 3)
          text += "   remaining " + Fmt.Duration(res.Seconds / res.Progress * (1 - res.Progress));
      } else if (res.Aborted.Length > 0) text += "      aborted";
      else if (!res.Completed) text += "      stopped";
      else if (res.Whole) text += "      whole disk in " + Fmt.Duration(res.Seconds);
      _lblBench.Text = text;
    }

    /// <summary>
    /// Updates the block map, the speed and temperature plot, the progress bar and the label from a
    /// scan result.
    /// </summary>
    void ShowScan(ScanResult res) {
      _map.Show(res);
      // After a whole-drive refresh, the label shows its result outside the run
      // instead of the block test's own line.
      bool whole = _running.Length == 0 && _drive != null && StateOf(_drive).WholeNoteShown;
      string savedNote = whole ? StateOf(_drive).WholeNote : "";
      if (res == null) {
        _scanPlot.Head = "";
        _scanPlot.Title = ScanPlotTitle;
        _scanPlot.SetTemp(new PointF[0]);
        _scanPlot.SetData(new PointF[0], null);
        _progress.Value = 0;
        _lblScan.Text = savedNote.Length > 0 ? savedNote : ScanHint;
        UpdateRefreshButton();
        return;
      }
      var temps = res.Temp.Points();
      _scanPlot.Title = temps.Length == 0 ? ScanPlotTitle : "Read speed over the surface (MB/s)  /  temperature (°C, orange)";
      _scanPlot.SetTemp(temps);
      _scanPlot.SetData(res.Speed(), null);
      _scanPlot.Head = _running == "scan" && res.CurrentMbps > 0 ? string.Format("{0:0.0} MB/s", res.CurrentMbps) : "";
      // Example: 2500 of 10000 blocks gives f = 0.25, a bar value of 250 and "25.0 %".
      double f = res.BlocksTotal > 0 ? (double)res.BlocksDone / res.BlocksTotal : 0;
      _progress.Value = (int)Math.Max(0, Math.Min(1000, f * 1000));
      // Position is a fraction of the surface, multiplied by the drive size to show a byte offset.
      string text = string.Format("{0:0.0} %   at {1}", f * 100, Fmt.Size((long)(res.Position * (_drive == null ? 0 : _drive.Size))));
      if (_running == "scan") {
        // Remaining time is seconds per block times blocks left. Example: 100 s for 1000 blocks
        // with 9000 left gives 900 s.
        if (res.BlocksDone > 0) text += "   remaining " + Fmt.Duration(res.Seconds / res.BlocksDone * (res.BlocksTotal - res.BlocksDone));
      } else if (res.Aborted.Length > 0) text += "   aborted - " + res.Aborted;
      else text += res.Completed ? "   finished in " + Fmt.Duration(res.Seconds) : "   stopped";
      if (res.Errors > 0) text += string.Format("   -   {0:N0} unreadable", res.Errors);
      // The note of the last run should outlive switching drives and back, as
      // the test's own result has always done - while a test or a TRIM is using
      // the label for itself, nothing is shown over it.
      if (_running.Length == 0 && res.RefreshNote.Length > 0) text = res.RefreshNote;
      // A whole-drive note beats both the test line and the refresh note.
      if (savedNote.Length > 0) text = savedNote;
      _lblScan.Text = text;
      UpdateRefreshButton();
    }

    // ----- report -----

    string DefaultReportPath() {
      // Letters and digits stay and every other character becomes an underscore. Example: "WD
      // Blue" and "AB-1" give "WD_Blue_AB_1".
      var clean = new string((_drive.Model + " " + _drive.Serial).Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
      return string.Format("DiskProbe_{0}_{1:yyyy-MM-dd}.html", clean, DateTime.Now);
    }

    /// <summary>
    /// Asks for a file name, writes the report, then tries to open it with the shell.
    /// </summary>
    void SaveReport() {
      if (_drive == null) return;
      using (var dlg = new SaveFileDialog()) {
        dlg.Title = "Save the report";
        dlg.Filter = "HTML report (*.html)|*.html";
        dlg.FileName = DefaultReportPath();
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A write failure is logged and shown, and the browser is not started.
        try { WriteReport(dlg.FileName); Log("Report saved: " + dlg.FileName); }
        catch (Exception ex) { Log("Report failed: " + ex.Message); MessageBox.Show(this, "Could not save the report.\r\n\r\n" + ex.Message, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The report is saved either way; a browser that cannot be started only costs the view of it.
        try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
        catch (Exception ex) { Log("The report could not be opened in the browser: " + ex.Message); }
      }
    }

    void WriteReport(string path) {
      var state = StateOf(_drive);
      // A drive judged only later gets its health computed here, so the report always has a
      // verdict.
      var health = state.Health ?? Judge(_drive, state);
      // The report is written as UTF-8 without a byte-order mark and includes the current log
      // lines.
      File.WriteAllText(path, ReportBuilder.Build(_drive, state, health, _log.Lines), new UTF8Encoding(false));
    }

    // ----- automation -----

    readonly Queue<string> _autoRun = new Queue<string>();
    bool _autoPending;

    /// <summary>
    /// Starts the next queued step when idle with a drive selected. Once the queue is empty, it
    /// writes the requested report and closes the window.
    /// </summary>
    void AutoStep() {
      if (!_autoPending || _running.Length > 0 || _drive == null) return;
      if (_autoRun.Count > 0) {
        string what = _autoRun.Dequeue();
        // Benchmark steps open the requested tab, or the Benchmark tab, and set the picker so the
        // screen matches the run.
        if (what == "bench" || what == "longbench") { _tabs.SelectedIndex = _opt.Tab >= 0 ? _opt.Tab : 1; _cmbBench.SelectedIndex = what == "longbench" ? 1 : 0; StartBench(what == "longbench"); return; }
        // A refresh step that does not start, for example with no slow blocks or a real drive, is
        // skipped and the next step is taken at once.
        if (what == "refresh") { StartRefresh(false); if (_running.Length == 0) AutoStep(); return; }
        if (what == "whole") { StartWhole(false); if (_running.Length == 0) AutoStep(); return; }
        // Any other step name runs a block test: "quick" samples, anything else reads the full
        // surface.
        _tabs.SelectedIndex = _opt.Tab >= 0 ? _opt.Tab : 2;
        _cmbMode.SelectedIndex = what == "quick" ? 1 : 0;
        StartScan(what == "quick");
        return;
      }
      // With no steps left, automation ends. Without a report path the window stays open.
      _autoPending = false;
      if (_opt.Report.Length == 0) return;
      try { WriteReport(_opt.Report); }
      catch (Exception ex) { Log("Report failed: " + ex.Message); MessageBox.Show(this, "Could not save the report.\r\n\r\n" + ex.Message, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
      // The window closes only after the report was written; a failure leaves it open with the
      // error shown.
      Close();
    }

    /// <summary>
    /// F1 opens the help dialog and F5 lists the drives again; every other key goes on to normal
    /// handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      if (keyData == Keys.F1) {
        using (var help = new HelpForm()) help.ShowDialog(this);
        return true;
      }
      if (keyData == Keys.F5) { RefreshDrives(); return true; }
      return base.ProcessCmdKey(ref msg, keyData);
    }
  }
}
