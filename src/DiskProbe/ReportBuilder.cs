/*
 * Turns one drive's description, its test state, a health verdict and the log lines into a single
 * HTML document, returned as a string with the stylesheet embedded. Build writes the sections in a
 * fixed order: header, verdict, stat tiles, findings, drive table, SMART, benchmark, block test,
 * whole-drive note, history, collapsible log and footer. Sections with no data are left out. Every
 * helper appends to the same StringBuilder that Build passes down, so the order of the calls is
 * the order on the page. Most text from the drive, the health report and the log goes through Esc
 * before it is written. Chart draws an inline SVG whose vertical scale comes from NiceCeil, and
 * Num writes its numbers in invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DiskProbe
{
    // Writes the same results as a single self-contained HTML document. The report is
    // itself the theme's "result card": a verdict, a few large numbers, a list of findings,
    // and the drive's own data - in that order, with no decoration that means nothing.
    internal static class ReportBuilder
    {
        private const string Site = "https://vendor.example";

        // Light and dark follow the OS. Line colour is `series` (one hue, no encoding of a scalar).
        private const string Css = @"
    :root {
      color-scheme: light dark;
      --plane: #f9f9f7; --surface: #fcfcfb; --ink: #0b0b0b; --ink-2: #52514e; --muted: #898781;
      --grid: #e1e0d9; --axis: #c3c2b7; --border: rgba(11,11,11,0.10);
      --series: #2a78d6; --good: #0ca30c; --warning: #fab219; --critical: #d03b3b;
    }
    @media (prefers-color-scheme: dark) {
      :root {
        --plane: #0d0d0d; --surface: #1a1a19; --ink: #ffffff; --ink-2: #c3c2b7; --muted: #898781;
        --grid: #2c2c2a; --axis: #383835; --border: rgba(255,255,255,0.10); --series: #3987e5;
      }
    }
    * { box-sizing: border-box; }
    body { margin: 0; background: var(--plane); color: var(--ink);
           font: 15px/1.5 system-ui, -apple-system, ""Segoe UI"", sans-serif; }
    .wrap { max-width: 980px; margin: 0 auto; padding: 32px 20px 40px; }
    h1 { font-size: 26px; margin: 0 0 4px; }
    h2 { font-size: 16px; margin: 0 0 10px; }
    h3 { font-size: 13px; margin: 18px 0 6px; color: var(--ink-2); }
    .sub { color: var(--ink-2); margin: 0 0 12px; font-size: 13.5px; }
    .head { margin-bottom: 18px; }
    .verdict { display: flex; align-items: center; gap: 16px; flex-wrap: wrap; padding: 16px 20px; border-radius: 12px;
               border: 1px solid var(--border); background: var(--surface); margin-bottom: 16px; border-left: 8px solid var(--muted); }
    .verdict.ok { border-left-color: var(--good); } .verdict.warn { border-left-color: var(--warning); }
    .verdict.bad { border-left-color: var(--critical); }
    .vword { font-size: 24px; font-weight: 700; letter-spacing: .02em; }
    .verdict.ok .vword { color: var(--good); } .verdict.warn .vword { color: #c98a00; } .verdict.bad .vword { color: var(--critical); }
    .vdetail { color: var(--ink-2); flex: 1 1 320px; }
    .stats { display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 12px; margin-bottom: 16px; }
    .tile { background: var(--surface); border: 1px solid var(--border); border-radius: 12px; padding: 12px 14px; }
    .tlabel { font-size: 12px; color: var(--muted); text-transform: uppercase; letter-spacing: .04em; }
    .tvalue { font-size: 24px; font-weight: 650; font-variant-numeric: tabular-nums; }
    .tunit { font-size: 13px; font-weight: 400; color: var(--ink-2); margin-left: 4px; }
    .alarm { color: var(--critical); }
    .card { background: var(--surface); border: 1px solid var(--border); border-radius: 12px; padding: 18px 20px; margin-bottom: 16px; }
    table { border-collapse: collapse; width: 100%; font-size: 13.5px; }
    .kv th { text-align: left; font-weight: 400; color: var(--ink-2); width: 170px; padding: 3px 0; vertical-align: top; }
    .kv td { padding: 3px 0; }
    .grid th { text-align: left; font-weight: 600; color: var(--ink-2); border-bottom: 1px solid var(--axis); padding: 5px 8px; }
    .grid td { border-bottom: 1px solid var(--grid); padding: 4px 8px; }
    th.num, td.num { text-align: right; font-variant-numeric: tabular-nums; }
    .rbad td { background: rgba(208,59,59,0.14); } .rwarn td { background: rgba(250,178,25,0.16); }
    .find { list-style: none; margin: 0; padding: 0; } .find li { padding: 3px 0; }
    .key { display: inline-block; width: 10px; height: 10px; border-radius: 50%; margin-right: 8px; background: var(--muted); }
    .key.ok { background: var(--good); } .key.warn { background: var(--warning); } .key.bad { background: var(--critical); }
    .key.ser { background: var(--series); border-radius: 2px; }
    .bars { margin-bottom: 14px; } .bars th { text-align: left; font-weight: 400; width: 110px; padding: 3px 0; }
    .bars td.num { width: 90px; padding-right: 12px; }
    .bar span { display: block; height: 12px; border-radius: 3px; }
    svg.chart { width: 100%; height: auto; display: block; }
    svg .grid { stroke: var(--grid); stroke-width: 1; } svg .axis { stroke: var(--axis); stroke-width: 1; }
    svg .tick { fill: var(--muted); font-size: 11px; }
    svg .line { fill: none; stroke: var(--series); stroke-width: 2; stroke-linejoin: round; }
    svg .loss { stroke: var(--critical); stroke-width: 2; opacity: .7; }
    .cfoot { color: var(--muted); font-size: 12.5px; margin: 6px 0 0; }
    pre { font: 12px/1.45 Consolas, ui-monospace, monospace; overflow-x: auto; margin: 8px 0 0; color: var(--ink-2); }
    summary { cursor: pointer; font-weight: 600; }
    .foot { display: flex; justify-content: space-between; gap: 12px; flex-wrap: wrap; color: var(--muted); font-size: 12.5px; margin-top: 22px; }
    .foot a { color: inherit; }
    @media print { .card, .tile, .verdict { break-inside: avoid; } body { background: #fff; } }
    ";

        /// <summary>
        /// Returns the complete document. d.Model, state.WholeNote, log and state.History must be
        /// non-null, because the code reads their Length or Count directly. The optional parts
        /// (tiles, benchmark, scan, refresh note, log) appear only when their data is present.
        /// </summary>
        public static string Build(DriveInfoEx d, DriveState state, HealthReport health, string[] log)
        {
            // Starts with room for 65,536 characters. The builder still grows beyond that when a
            // report is larger.
            StringBuilder sb = new StringBuilder(64 * 1024);
            // An empty model becomes a placeholder, and the same string is then used in the title,
            // the header and the Drive table.
            string model = d.Model.Length > 0 ? d.Model : "Unknown model";

            // The CSS is inlined so the saved file needs nothing beside it. The model is escaped
            // because it lands inside the title element.
            sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
              .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
              .Append("<title>DiskProbe - ").Append(Esc(model)).Append("</title>\n<style>\n")
              .Append(Css).Append("\n</style>\n</head>\n<body>\n<main class=\"wrap\">\n");

            // The date uses the current culture's short "g" pattern, so the same report shows its
            // timestamp differently on differently configured machines.
            sb.Append("<header class=\"head\">\n  <h1>Drive health report</h1>\n  <p class=\"sub\">")
              .Append(Esc(model)).Append(" &middot; ").Append(Esc(d.KindName)).Append(" &middot; ")
              .Append(Esc(Fmt.Size(d.Size))).Append(" &middot; ")
              .Append(Esc(DateTime.Now.ToString("g"))).Append(" &middot; ")
              .Append(Esc(Environment.MachineName)).Append("</p>\n</header>\n");

            // Any level other than Good, Caution or Bad gets "unk". No CSS rule exists for that
            // class, so the banner keeps the muted left border and the default ink colour from
            // .verdict.
            string verdictClass = health.Level == Level.Good ? "ok" : health.Level == Level.Caution ? "warn" : health.Level == Level.Bad ? "bad" : "unk";
            sb.Append("<section class=\"verdict ").Append(verdictClass).Append("\">\n  <span class=\"vword\">")
              .Append(health.Headline).Append("</span><span class=\"vdetail\">").Append(Esc(health.Summary))
              .Append("</span>\n</section>\n");

            // Key numbers
            sb.Append("<section class=\"stats\">\n");
            // Each tile is written only when its nullable value is present; the pattern match both
            // tests it and unwraps it. Life left turns red at 10 % or less, so 10 is flagged and
            // 11 is not.
            if (health.TemperatureC is int t) Tile(sb, "Temperature", t.ToString(), "°C", false);
            if (health.LifePercent is int lp) Tile(sb, "Life left", lp.ToString(), "%", lp <= 10);
            // "N0" groups digits in the current culture and shows no decimals; for example, 12345
            // becomes "12,345" under en-US.
            if (health.PowerOnHours is long h) Tile(sb, "Power-on time", h.ToString("N0"), "h", false);
            if (health.PowerCycles is long pc) Tile(sb, "Power cycles", pc.ToString("N0"), "", false);
            if (state.Bench != null)
            {
                // Only the average of the (min, max, avg) tuple is used here. A value of zero or
                // below hides the tile, as happens when no speed was measured.
                double mb = state.Bench.Speed().Avg;
                if (mb > 0) Tile(sb, "Average read", mb.ToString("0.0"), "MB/s", false);
                // The access time is in milliseconds with two decimals, and it is also hidden when
                // it is not positive.
                double acc = state.Bench.AccessAvg();
                if (acc > 0) Tile(sb, "Access time", acc.ToString("0.00"), "ms", false);
            }
            // The scan tile needs at least one finished block. It is red only when Errors is above
            // zero, so a clean scan shows a plain "0".
            if (state.Scan != null && state.Scan.BlocksDone > 0)
                Tile(sb, "Unreadable blocks", state.Scan.Errors.ToString("N0"), "", state.Scan.Errors > 0);
            sb.Append("</section>\n");

            // Findings
            sb.Append("<section class=\"card\">\n  <h2>Findings</h2>\n  <ul class=\"find\">\n");
            // Each finding gets a coloured dot. The class is chosen by the same level-to-class
            // mapping as the verdict banner, so the colours match.
            foreach (Finding f in health.Findings)
            {
                string fc = f.Level == Level.Good ? "ok" : f.Level == Level.Caution ? "warn" : f.Level == Level.Bad ? "bad" : "unk";
                sb.Append("    <li><span class=\"key ").Append(fc).Append("\"></span>").Append(Esc(f.Text)).Append("</li>\n");
            }
            sb.Append("  </ul>\n</section>\n");

            // Drive identification
            sb.Append("<section class=\"card\">\n  <h2>Drive</h2>\n  <table class=\"kv\">\n");
            // Kv drops rows whose value is empty, so an unknown serial, firmware, interface or
            // volume list leaves no blank row behind.
            Kv(sb, "Model", model);
            Kv(sb, "Type", d.KindName);
            // The capacity row shows the rounded size next to the exact byte count with grouped
            // digits.
            Kv(sb, "Capacity", Fmt.Size(d.Size) + " (" + d.Size.ToString("N0") + " bytes)");
            Kv(sb, "Serial number", d.Serial);
            Kv(sb, "Firmware", d.Firmware);
            Kv(sb, "Interface", d.BusName);
            // This string always contains text, so the sector row is always shown, even when both
            // sizes are zero.
            Kv(sb, "Sector size", d.LogicalSector + " logical / " + d.PhysicalSector + " physical");
            // A null Trim means support is unknown, and then the row is left out rather than shown
            // as "not supported".
            if (d.Trim != null) Kv(sb, "TRIM", d.Trim.Value ? "supported" : "not supported");
            Kv(sb, "Volumes", d.Letters);
            // A non-null Demo marks a simulated drive, and the note warns that the numbers are not
            // real measurements.
            if (d.Demo != null) Kv(sb, "Note", "Simulated drive (/demo) - not a real measurement");
            sb.Append("  </table>\n</section>\n");

            // SMART
            Smart(sb, state.Smart);

            // Benchmark
            if (state.Bench != null) Bench(sb, d, state.Bench);

            // Scan
            if (state.Scan != null && state.Scan.BlocksDone > 0) Scan(sb, d, state.Scan);

            // Whole-drive refresh
            if (state.WholeNote.Length > 0)
            {
                // This section appears only when the note is non-empty. The same test also picks
                // the footer wording further down.
                sb.Append("<section class=\"card\">\n  <h2>Refresh of the whole drive</h2>\n  <p class=\"sub\">")
                  .Append(Esc(state.WholeNote)).Append("</p>\n</section>\n");
            }

            // Earlier results of this drive.
            HistoryTable(sb, state.History);

            // Raw log, collapsed
            string[] lines = log.Where(l => l.Trim().Length > 0).ToArray();
            // Lines that are empty or whitespace-only are dropped before counting, so the number
            // in the summary equals the number of lines in the pre block. Each log entry must be
            // non-null, because Trim is called on it.
            if (lines.Length > 0)
            {
                // A details element without the open attribute starts collapsed, which keeps a
                // long log from pushing the footer away.
                sb.Append("<section class=\"card\">\n  <details>\n    <summary>Log (")
                  .Append(lines.Length).Append(" lines)</summary>\n    <pre>");
                // Each line is escaped and ends with a newline, which the pre element keeps as a
                // line break.
                foreach (string l in lines) sb.Append(Esc(l)).Append('\n');
                sb.Append("</pre>\n  </details>\n</section>\n");
            }

            // The footer's claim about writes is chosen in priority order. A whole-drive note
            // wins, then a non-empty scan refresh note, and otherwise the test is described as
            // read-only.
            sb.Append("<footer class=\"foot\"><span>DiskProbe ").Append(Esc(MainForm.VersionText))
              .Append(state.WholeNote.Length > 0
                  ? " &middot; the tests only read; the drive's blocks were then rewritten with their own data"
                  : state.Scan != null && state.Scan.RefreshNote.Length > 0
                      ? " &middot; the tests only read; slow blocks were then rewritten with their own data"
                      : " &middot; read-only test, nothing was written to the drive")
              .Append("</span><span><a href=\"").Append(Site).Append("\">").Append(Esc(MainForm.Copyright))
              .Append("</a></span></footer>\n</main>\n</body>\n</html>\n");
            // The caller receives the finished text; nothing is written to disk here.
            return sb.ToString();
        }

        // ---- Sections ----------------------------------------------------------------

        private static void HistoryTable(StringBuilder sb, List<HistoryRecord> history)
        {
            // An empty history produces no section at all. A null list would fail on Count.
            if (history.Count == 0) return;
            sb.Append("<section class=\"card\">\n  <h2>History</h2>\n  <p class=\"sub\">Earlier records of this " +
                      "drive kept on this PC, newest first.</p>\n")
              .Append("  <table class=\"grid\">\n    <thead><tr><th>Date</th><th>What</th><th>Verdict</th>")
              .Append("<th class=\"num\">Reallocated</th><th class=\"num\">Pending</th><th class=\"num\">Life left</th>" +
                      "<th class=\"num\">Power-on</th></tr></thead>\n    <tbody>\n");
            // A missing value becomes an en dash. Otherwise it is formatted with "N0" and given
            // its unit, so 12.6 with " %" shows as "13 %" because N0 rounds.
            string Cell(HistoryRecord r, string key, string unit)
            {
                double? v = r.Get(key);
                return v == null ? "&ndash;" : Esc(v.Value.ToString("N0") + unit);
            }
            // The code reverses the stored order and takes at most 25 rows. If the list is kept
            // oldest first, the table therefore shows the 25 newest records, newest at the top, as
            // the subtitle says.
            foreach (HistoryRecord r in history.AsEnumerable().Reverse().Take(25))
            {
                // Date, description and verdict text are escaped one by one. The four numeric
                // columns come from the record's keyed values through Cell.
                sb.Append("      <tr><td>").Append(Esc(r.Time.ToString("g"))).Append("</td><td>")
                  .Append(Esc(History.Describe(r))).Append("</td><td>").Append(Esc(r.Text("verdict"))).Append("</td>")
                  .Append("<td class=\"num\">").Append(Cell(r, "realloc", "")).Append("</td>")
                  .Append("<td class=\"num\">").Append(Cell(r, "pending", "")).Append("</td>")
                  .Append("<td class=\"num\">").Append(Cell(r, "life", " %")).Append("</td>")
                  .Append("<td class=\"num\">").Append(Cell(r, "hours", " h")).Append("</td></tr>\n");
            }
            sb.Append("    </tbody>\n  </table>\n</section>\n");
        }

        /// <summary>
        /// One stat box. The alarm flag adds the "alarm" class, which colours the value red.
        /// </summary>
        private static void Tile(StringBuilder sb, string label, string value, string unit, bool alarm)
        {
            sb.Append("  <div class=\"tile\"><div class=\"tlabel\">").Append(Esc(label))
              .Append("</div><div class=\"tvalue").Append(alarm ? " alarm" : "").Append("\">").Append(Esc(value));
            // An empty unit leaves out the unit span entirely, as for the power-cycle count.
            if (unit.Length > 0) sb.Append("<span class=\"tunit\">").Append(Esc(unit)).Append("</span>");
            sb.Append("</div></div>\n");
        }

        private static void Kv(StringBuilder sb, string key, string value)
        {
            // Rows with an empty value are skipped. The value must not be null, because its Length
            // is read.
            if (value.Length == 0) return;
            sb.Append("    <tr><th>").Append(Esc(key)).Append("</th><td>").Append(Esc(value)).Append("</td></tr>\n");
        }

        /// <summary>
        /// The SMART card is always written. When no data could be read, it holds a single
        /// explanatory line instead of a table.
        /// </summary>
        private static void Smart(StringBuilder sb, SmartData s)
        {
            sb.Append("<section class=\"card\">\n  <h2>SMART</h2>\n");
            if (s == null || !s.Available)
            {
                // Both a null object and an unavailable read with an empty Error show "Not read.";
                // otherwise the drive's error text is shown.
                sb.Append("  <p class=\"sub\">").Append(Esc(s == null || s.Error.Length == 0 ? "Not read." : s.Error)).Append("</p>\n</section>\n");
                return;
            }
            // The presence of NVMe health data decides the layout. ATA drives get seven columns
            // with ID, normalised values and threshold, while NVMe drives get only field, value
            // and status.
            bool ata = s.Nvme == null;
            sb.Append("  <p class=\"sub\">Source: ").Append(Esc(s.Source));
            // The drive's own pass or fail flag is shown only when it reported one. A predicted
            // failure is shown in bold red.
            if (s.DriveSaysFailing != null)
                sb.Append(" &middot; drive's own status: ").Append(s.DriveSaysFailing.Value ? "<b class=\"alarm\">failure predicted</b>" : "passed");
            // The header row is opened here and filled with the column set chosen by the ata flag.
            sb.Append("</p>\n  <table class=\"grid\">\n    <thead><tr>");
            if (ata)
                sb.Append("<th class=\"num\">ID</th><th>Attribute</th><th class=\"num\">Value</th><th class=\"num\">Worst</th><th class=\"num\">Threshold</th><th class=\"num\">Raw</th><th>Status</th>");
            else
                sb.Append("<th>Field</th><th class=\"num\">Value</th><th>Status</th>");
            sb.Append("</tr></thead>\n    <tbody>\n");
            foreach (SmartAttr a in s.Attributes)
            {
                // The whole row is tinted red for Bad and amber for Caution. Good and unknown rows
                // are left plain.
                string cls = a.Level == Level.Bad ? " class=\"rbad\"" : a.Level == Level.Caution ? " class=\"rwarn\"" : "";
                // For example, Caution with the note "x" gives "Caution - x". An unknown level
                // with that note gives " - x", because the base text is empty.
                string status = a.Level == Level.Bad ? "BAD" : a.Level == Level.Caution ? "Caution" : a.Level == Level.Good ? "OK" : "";
                if (a.Note.Length > 0) status += " - " + a.Note;
                // The class string already carries its leading space, so it can be appended
                // straight after "<tr".
                sb.Append("      <tr").Append(cls).Append('>');
                if (ata)
                    sb.Append("<td class=\"num\">").Append(a.Id).Append("</td><td>").Append(Esc(a.Name)).Append("</td>")
                      .Append("<td class=\"num\">").Append(a.Current).Append("</td><td class=\"num\">").Append(a.Worst).Append("</td>")
                      .Append("<td class=\"num\">").Append(a.Threshold < 0 ? "&ndash;" : a.Threshold.ToString()).Append("</td>")
                      .Append("<td class=\"num\">").Append(Esc(a.RawText)).Append("</td>");
                else
                    sb.Append("<td>").Append(Esc(a.Name)).Append("</td><td class=\"num\">").Append(Esc(a.RawText)).Append("</td>");
                // The status cell is escaped because the note text comes from attribute
                // evaluation.
                sb.Append("<td>").Append(Esc(status)).Append("</td></tr>\n");
            }
            sb.Append("    </tbody>\n  </table>\n</section>\n");
        }

        private static void Bench(StringBuilder sb, DriveInfoEx d, BenchResult b)
        {
            // Deconstructs the speed tuple so the line below can report min, average and max
            // together.
            var (mn, mx, avg) = b.Speed();
            // A whole-disk run shows how long it took. A quick run is labelled with a fixed sample
            // count.
            sb.Append("<section class=\"card\">\n  <h2>Benchmark</h2>\n  <p class=\"sub\">")
              .Append(b.Whole ? "Long (whole disk read, " + Esc(Fmt.Duration(b.Seconds)) + ")" : "Quick (120 samples)")
              .Append(" &middot; read transfer rate: min ").Append(Esc(mn.ToString("0.0")))
              .Append(", average ").Append(Esc(avg.ToString("0.0")))
              .Append(", max ").Append(Esc(mx.ToString("0.0")))
              .Append(" MB/s &middot; random access ").Append(Esc(b.AccessAvg().ToString("0.00"))).Append(" ms");
            // The error count is shown in bold red only when it is non-zero, so clean runs add no
            // text.
            if (b.Errors > 0) sb.Append(" &middot; <b class=\"alarm\">").Append(b.Errors).Append(" read error(s)</b>");
            // A temperature range is added only when the benchmark recorded one, meaning the Range
            // text is non-empty.
            if (b.Temp.Range.Length > 0) sb.Append(" &middot; temperature ").Append(Esc(b.Temp.Range));
            // "not completed" marks a run that stopped before it finished. Its numbers then cover
            // only the samples taken.
            if (!b.Completed) sb.Append(" &middot; not completed");
            sb.Append("</p>\n");
            // Transfer points are plotted across the surface. NaN samples are drawn as gaps by
            // Chart.
            Chart(sb, d, b.Transfer(), "MB/s");
            sb.Append("</section>\n");
        }

        private static void Scan(StringBuilder sb, DriveInfoEx d, ScanResult s)
        {
            sb.Append("<section class=\"card\">\n  <h2>Block test</h2>\n  <p class=\"sub\">")
              .Append(s.Quick ? "Quick (sampled)" : "Full surface")
              .Append(" &middot; ").Append(s.BlocksDone.ToString("N0")).Append(" of ").Append(s.BlocksTotal.ToString("N0"))
              .Append(" blocks of ").Append(Esc(Fmt.Size(s.BlockSize)))
              .Append(" &middot; ").Append(Esc(Fmt.Duration(s.Seconds)));
            if (s.Temp.Range.Length > 0) sb.Append(" &middot; temperature ").Append(Esc(s.Temp.Range));
            // An incomplete scan shows its abort reason when there is one, otherwise "stopped
            // early". The whole phrase is escaped as one string.
            if (!s.Completed) sb.Append(" &middot; <b>").Append(s.Aborted.Length > 0 ? Esc("aborted - " + s.Aborted) : "stopped early").Append("</b>");
            sb.Append("</p>\n");
            // The refresh note, when present, describes the rewriting of slow blocks. It also
            // changes the footer text.
            if (s.RefreshNote.Length > 0)
                sb.Append("  <p class=\"sub\">").Append(Esc(s.RefreshNote)).Append("</p>\n");

            // All bars share one scale, set by the largest of the error count and the bucket
            // counts. The floor of 1 avoids dividing by zero when every count is 0. Buckets must
            // be non-empty for Max.
            long top = Math.Max(1, Math.Max(s.Errors, s.Buckets.Max()));
            // Five colours, one for each bucket index from 0 to 4. The loop below reads Buckets[0]
            // through Buckets[4], so at least five buckets are needed.
            var colours = new[] { "#8a93a3", "#b3bac6", "var(--good)", "var(--warning)", "var(--critical)" };
            sb.Append("  <table class=\"bars\">\n");
            void Bar(string label, long count, string colour, bool alarm)
            {
                // The bar width is a percentage of top. For example, a count of 3 against a top of
                // 900 gives 0.33 %.
                double pct = count * 100.0 / top;
                // Any non-zero count is widened to at least 0.6 %, so a handful of slow blocks
                // stays visible; the 0.33 % above becomes 0.6 %.
                if (count > 0 && pct < 0.6) pct = 0.6;
                sb.Append("    <tr><th>").Append(Esc(label)).Append("</th><td class=\"num").Append(alarm && count > 0 ? " alarm" : "")
                  .Append("\">").Append(count.ToString("N0")).Append("</td><td class=\"bar\"><span style=\"width:")
                  .Append(Num(pct)).Append("%;background:").Append(colour).Append("\"></span></td></tr>\n");
            }
            // Only the last bucket carries the alarm flag, so its count turns red once it is above
            // zero.
            for (int i = 0; i <= 4; i++) Bar(ScanResult.BucketLabel(i), s.Buckets[i], colours[i], i == 4);
            // The unreadable-block row is drawn on the same scale and is also red when non-zero.
            Bar("Unreadable", s.Errors, "#4078ff", true);
            sb.Append("  </table>\n");
            Chart(sb, d, s.Speed(), "MB/s");
            // When the returned list is shorter than the error count, the heading says it shows
            // only the first entries.
            string[] bad = s.BadBlocks();
            if (bad.Length > 0)
            {
                sb.Append("  <h3>Unreadable blocks");
                if (bad.Length < s.Errors) sb.Append(" (first " + bad.Length + ")");
                sb.Append("</h3>\n  <pre>");
                foreach (string x in bad) sb.Append(Esc(x)).Append('\n');
                sb.Append("</pre>\n");
            }
            sb.Append("</section>\n");
        }

        // ---- Chart ---------------------------------------------------------------------

        /// <summary>One series across the disk, missing samples marked as gaps and the value
        /// scaled to the largest sample.</summary>
        private static void Chart(StringBuilder sb, DriveInfoEx d, PointF[] points, string unit)
        {
            // The filtered array is used only to require at least two measured samples and to find
            // the peak. Drawing walks the original points so that gaps can be marked.
            PointF[] pts = points.Where(p => !float.IsNaN(p.Y)).ToArray();
            if (pts.Length < 2) return;
            // The chart uses a 900×260 viewBox. The plot starts at x 56 and y 14 and is 828 wide
            // by 216 high, so its floor is at y 230, and the x labels sit at y 252.
            double plotW = 828, plotH = 216;
            // For example, a peak of 187.3 rounds up to 200, giving grid labels 0, 50, 100, 150
            // and 200.
            double max = NiceCeil(pts.Max(p => p.Y));

            // A fixed viewBox, together with the CSS width of 100 %, lets the SVG scale to the
            // card while keeping its internal coordinates.
            sb.Append("  <svg class=\"chart\" viewBox=\"0 0 ").Append(Num(900)).Append(' ').Append(Num(260))
              .Append("\" role=\"img\" aria-label=\"Read speed over the surface in ").Append(unit).Append("\">\n");
            for (int g = 0; g <= 4; g++)
            {
                // For g from 0 to 4, y runs from 230 at the floor to 14 at the top, in steps of
                // 54.
                double y = 14 + plotH - g / 4.0 * plotH;
                sb.Append("    <line class=\"grid\" x1=\"").Append(Num(56)).Append("\" y1=\"").Append(Num(y))
                  .Append("\" x2=\"").Append(Num(56 + plotW)).Append("\" y2=\"").Append(Num(y)).Append("\"/>\n");
                // The label baseline sits 4 units below its grid line, so the text lines up beside
                // the line.
                sb.Append("    <text class=\"tick\" text-anchor=\"end\" x=\"").Append(Num(48)).Append("\" y=\"").Append(Num(y + 4))
                  .Append("\">").Append(Num(max * g / 4.0, "0.#")).Append("</text>\n");
            }
            for (int i = 0; i <= 5; i++)
            {
                // There are six x ticks at fifths of the plot width, labelled with fifths of the
                // drive size. The first is anchored at its start and the last at its end, so
                // neither runs outside the viewBox.
                double x = 56 + i / 5.0 * plotW;
                string label = i == 0 ? "0" : Fmt.Size(d.Size / 5 * i);
                sb.Append("    <text class=\"tick\" text-anchor=\"").Append(i == 0 ? "start" : i == 5 ? "end" : "middle")
                  .Append("\" x=\"").Append(Num(x)).Append("\" y=\"").Append(Num(252)).Append("\">").Append(Esc(label)).Append("</text>\n");
            }

            // One run of points between gaps, so an unmeasured stretch doesn't join up.
            // A missing sample at a known position is a marked gap (a loss marker), not a value.
            var run = new StringBuilder();
            // Writes the points gathered so far as one polyline, then clears them. When nothing
            // has been gathered, it writes nothing.
            Action flush = () => { if (run.Length > 0) sb.Append("    <polyline class=\"line\" points=\"").Append(run.ToString().TrimEnd()).Append("\"/>\n"); run.Clear(); };
            foreach (PointF p in points)
            {
                // A NaN sample closes the current run and draws a red vertical loss line through
                // the full plot height at its position.
                if (float.IsNaN(p.Y)) { flush(); sb.Append("    <line class=\"loss\" x1=\"").Append(Num(px(p.X))).Append("\" y1=\"").Append(Num(14)).Append("\" x2=\"").Append(Num(px(p.X))).Append("\" y2=\"").Append(Num(14 + plotH)).Append("\"/>\n"); continue; }
                // Each measured point is written as "x,y " in viewBox units and added to the
                // current run.
                run.Append(Num(px(p.X))).Append(',').Append(Num(py(p.Y))).Append(' ');
            }
            // The last run is written here, because no NaN follows it to trigger a flush.
            flush();
            // The baseline axis is written after the series, so it is drawn on top of the line
            // where they meet.
            sb.Append("    <line class=\"axis\" x1=\"").Append(Num(56)).Append("\" y1=\"").Append(Num(14 + plotH))
              .Append("\" x2=\"").Append(Num(56 + plotW)).Append("\" y2=\"").Append(Num(14 + plotH)).Append("\"/>\n");
            sb.Append("  </svg>\n");
            // The caption's square key reuses the series colour.
            sb.Append("  <p class=\"cfoot\"><span class=\"key ser\"></span> read speed in ").Append(unit)
              .Append(" from the first sector (left) to the last (right)</p>\n");

            // X is a fraction of the disk position, clamped to the range 0 to 1. For example, 0.5
            // maps to 56 + 414 = 470.
            double px(double pos) => 56 + Math.Max(0, Math.Min(1, pos)) * plotW;
            // Values are capped at max and inverted, because SVG y grows downward. For example,
            // 100 with a max of 200 gives 14 + 216 − 108 = 122.
            double py(double v) => 14 + plotH - Math.Min(max, v) / max * plotH;
        }

        /// <summary>
        /// Rounds a positive value up to the next step on a 1, 1.2, 1.6, 2, 2.4, 3.2, 4, 6, 8, 10
        /// ladder at its power of ten. For example, 45 becomes 60 and 187.3 becomes 200; zero or
        /// negative values give 1.
        /// </summary>
        internal static double NiceCeil(double v)
        {
            if (v <= 0) return 1;
            double pow = Math.Pow(10, Math.Floor(Math.Log10(v)));
            foreach (double s in new[] { 1.0, 1.2, 1.6, 2.0, 2.4, 3.2, 4.0, 6.0, 8.0, 10.0 })
            {
                // The 1e-9 slack keeps a value that equals a step, such as 240, from being pushed
                // up to the next step by floating-point error in v / pow.
                if (v / pow <= s + 1e-9) return s * pow;
            }
            return 10 * pow;
        }

        // ---- Plumbing -------------------------------------------------------------------

        private static string Num(double v, string fmt = "0.##")
        {
            // Invariant culture always writes "." as the decimal point, which SVG coordinates and
            // CSS widths need under any locale. "0.##" drops trailing zeros, so 3.0 becomes "3"
            // and 12.5 stays "12.5".
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        private static string Esc(string s)
        {
            // "&" is replaced first so that the entities added by the later replacements are not
            // escaped a second time. Escaping double quotes lets values sit inside double-quoted
            // attributes.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
