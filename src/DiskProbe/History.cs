/*
 * Keeps a small log of past test results for each drive and uses it to compare the next run
 * against earlier ones. Snapshot builds a record from SMART and health data, and AddScan, AddBench
 * and AddRefresh add test totals to it. Append trims the list and rewrites the whole file, and
 * Load reads it back through Parse. WorthChecking, Grew and Trend compare records through the
 * shared Counters table, and Describe turns one record into a summary line. Every file access is
 * gated by Applies, which also checks the registry flag behind Enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DiskProbe
{
    /// <summary>
    /// Remembers what a drive looked like the time a test was run, so the next test can say what
    /// CHANGED rather than only how bad things are.  The memory lives beside the program - one small
    /// file per drive, kept in the user's roaming profile.  Deleting that folder forgets everything.
    /// </summary>
    internal static class History
    {
        /// <summary>
        /// Registry key under the current user that holds the on/off flag read and written by
        /// Enabled.
        /// </summary>
        const string KeyPath  = @"Software\SOLTAVEX.NET\DiskProbe";
        /// <summary>
        /// Per-drive cap enforced by Append: with 400 records already stored, adding one removes
        /// the oldest, so the file keeps 400.
        /// </summary>
        const int    MaxRecords = 400;

        /// <summary>Where the files go; null = the profile.</summary>
        public static string FolderOverride;
        /// <summary>
        /// Worked out on every access, so setting FolderOverride redirects every later Load, Append
        /// and Clear.
        /// </summary>
        public static string Folder =>
            FolderOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),    // roams with the profile
                "SOLTAVEX.NET", "DiskProbe", "history");

        public const string HelpText =
            "After a test DiskProbe notes the drive's SMART counters, the verdict and the test totals in a small " +
            "file on this PC, so the next test can tell you what changed - reallocated sectors that grew, wear, " +
            "slow blocks that came back. The files stay in your profile and are never sent anywhere.";

        /// <summary>
        /// Only a stored 0 switches history off. A missing key, a missing value, a value that is
        /// not an int, or any registry failure all read as on.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath);
                      // The `as int?` gives null for a missing or non-integer value, and the `var`
                      // pattern always matches, so null falls through to true.
                      return (k?.GetValue("History") as int?) is var v && (v == null || v != 0); }
                catch { return true; }
            }
            // Failures are swallowed, so a write that cannot be made leaves the previous setting
            // in force.
            set { try { using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath); k?.SetValue("History", value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord); } catch { } }
        }

        /// <summary>
        /// File-backed drives never keep history. Demo drives keep it only when FolderOverride is
        /// set, so their records stay out of the profile folder.
        /// </summary>
        public static bool Applies(DriveInfoEx d) => !d.IsFile && (d.Demo == null || FolderOverride != null) && Enabled;

        /// <summary>
        /// Each drive's file name comes from its model and serial, or from its size in bytes when
        /// the serial is empty.
        /// </summary>
        static string FileOf(DriveInfoEx d)
        {
            // After trimming, every character other than a letter, digit or hyphen becomes an
            // underscore. For example, model "AB 12" with serial "X/9" gives "AB_12_X_9". Drives
            // with the same model, no serial and the same size share one file.
            string id = new string((d.Model + "_" + (d.Serial.Length > 0 ? d.Serial : d.Size.ToString(CultureInfo.InvariantCulture))).Trim()
                .Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
            if (id.Length > 120) id = id.Substring(0, 120);
            return Path.Combine(Folder, id + ".json");
        }

        public static List<HistoryRecord> Load(DriveInfoEx d)
        {
            var all = new List<HistoryRecord>();
            if (!Applies(d)) return all;
            // The file is read line by line, not as a JSON document. This works because Append
            // puts one object on each line, and the "[" and "]" lines are skipped by Parse.
            try { string f = FileOf(d); if (!File.Exists(f)) return all;
                  // Each line is parsed on its own, so a line without a valid timestamp is dropped
                  // while the rest of the file still loads.
                  foreach (string line in File.ReadAllLines(f, Encoding.UTF8)) { var r = Parse(line); if (r != null) all.Add(r); }
            } catch { }     // a damaged file is treated as no history at all - never fatal
            return all;
        }

        /// <summary>Adds a record and rewrites the file.  Returns "" or the reason it could not be saved.</summary>
        public static string Append(DriveInfoEx d, List<HistoryRecord> all, HistoryRecord r)
        {
            // When history is off, the record is not even added to the caller's list.
            if (!Applies(d)) return "";
            // The caller's list is changed in place, so it matches what the file should hold. It
            // stays changed even if the write below fails.
            all.Add(r);
            if (all.Count > MaxRecords) all.RemoveRange(0, all.Count - MaxRecords);
            try
            {
                Directory.CreateDirectory(Folder);
                var sb = new StringBuilder("[\n");
                // Records are written one per line with comma separators, so the file is also a
                // valid JSON array. Load depends on this one-object-per-line layout.
                for (int i = 0; i < all.Count; i++) sb.Append(Format(all[i], d)).Append(i < all.Count - 1 ? ",\n" : "\n");
                sb.Append("]\n");
                // The whole file is rewritten on each call. Any I/O exception comes back as its
                // message instead of being thrown.
                File.WriteAllText(FileOf(d), sb.ToString(), new UTF8Encoding(false));      // no byte-order mark
                return "";
            } catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Returns how many .json files were deleted. A file that cannot be deleted is skipped and
        /// not counted, and files of other types are left alone.
        /// </summary>
        public static int Clear()
        {
            int n = 0;
            try { if (!Directory.Exists(Folder)) return 0;
                  foreach (string f in Directory.GetFiles(Folder, "*.json")) try { File.Delete(f); n++; } catch { } } catch { }
            return n;
        }

        // ---- writing ---------------------------------------------------------
        static string Format(HistoryRecord r, DriveInfoEx d)
        {
            var sb = new StringBuilder("{");
            // Escapes only backslashes and quotes, and ends every pair with a comma that is
            // removed once at the end.
            void Str(string k, string v) { sb.Append('"').Append(k).Append("\":\"")
                .Append(v.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\","); }
            Str("t", r.Time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            Str("event", r.Event);
            // The drive's model and serial are added unless the record already carries its own, so
            // each line identifies its drive on its own.
            if (!r.S.ContainsKey("model"))  Str("model",  d.Model);
            if (!r.S.ContainsKey("serial")) Str("serial", d.Serial);
            foreach (var kv in r.S) Str(kv.Key, kv.Value);
            // Numbers are written in invariant culture with at most three decimals: 12.34567
            // becomes "12.346" and 5 becomes "5".
            foreach (var kv in r.N) sb.Append('"').Append(kv.Key).Append("\":").Append(kv.Value.ToString("0.###", CultureInfo.InvariantCulture)).Append(',');
            // "t" and "event" are always written first, so there is always a trailing comma to
            // remove here.
            sb.Length--;   // drop the trailing comma
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Group 1 is the key, group 2 a quoted string that may hold escapes, and group 3 a number.
        /// Pairs are picked out wherever they appear in the line. A key with characters other than
        /// letters, digits and underscores is not matched and is lost.
        /// </summary>
        static readonly Regex Pair = new Regex(@"""(\w+)"":(?:""((?:[^""\\]|\\.)*)""|(-?[0-9.]+(?:[eE][-+]?[0-9]+)?))", RegexOptions.Compiled);

        static HistoryRecord Parse(string line)
        {
            // Lines with no brace, such as the array brackets, are not records.
            if (line.IndexOf('{') < 0) return null;
            var r = new HistoryRecord(); bool timed = false;
            foreach (Match m in Pair.Matches(line))
            {
                string key = m.Groups[1].Value;
                // The pattern allows text such as "1.2.3", which TryParse rejects, so that value
                // is silently left out.
                if (m.Groups[3].Success) { if (double.TryParse(m.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) r.N[key] = v; }
                else { string v = m.Groups[2].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                       // The exact format that Format writes, read back with no time-zone
                       // conversion.
                       if (key == "t") timed = DateTime.TryParseExact(v, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out r.Time);
                       else if (key == "event") r.Event = v; else r.S[key] = v; }
            }
            // A record without a readable time is discarded, since every comparison depends on
            // when the record was made.
            return timed ? r : null;
        }

        /// <summary>
        /// The counters whose growth means the drive is getting worse, shared by WorthChecking,
        /// Grew and Trend. Snapshot also records "crc", but that key is not in this table, so it
        /// never triggers a comparison.
        /// </summary>
        static readonly (string key, string label)[] Counters =
        {
            ("realloc",   "Reallocated sectors"),
            ("pending",   "Sectors pending reallocation"),
            ("uncorr",    "Offline uncorrectable sectors"),
            ("reported",  "Uncorrectable errors reported to the host"),
            ("mediaErr",  "Media / data integrity errors"),
        };

        // ---- recording -------------------------------------------------------
        public static HistoryRecord Snapshot(string what, SmartData smart, HealthReport health)
        {
            var r = new HistoryRecord { Event = what };
            // Adds the attribute's raw value only when that attribute exists. A missing attribute
            // leaves the key out, so later comparisons skip it instead of treating it as zero.
            void Raw(string key, int id) { var a = smart.Find(id); if (a != null) r.N[key] = a.Raw32; }
            r.S["app"] = MainForm.VersionText.Replace("v.", "");
            if (health != null)
            {
                r.S["verdict"] = health.Headline;
                if (health.TemperatureC  != null) r.N["temp"]   = (int)health.TemperatureC;
                if (health.LifePercent   != null) r.N["life"]   = (int)health.LifePercent;
                if (health.PowerOnHours  != null) r.N["hours"]  = (long)health.PowerOnHours;
                if (health.PowerCycles   != null) r.N["cycles"] = (long)health.PowerCycles;
            }
            if (smart != null && smart.Available)
            {
                // NVMe drives fill their keys from the NVMe health log. Other drives fill realloc,
                // pending, uncorr, reported and crc from ATA attributes 5, 197, 198, 187 and 199.
                if (smart.Nvme != null)
                {
                    r.N["mediaErr"] = smart.Nvme.MediaErrors;
                    r.N["spare"]    = smart.Nvme.AvailableSpare;
                    // An NVMe data unit is 1000 sectors of 512 bytes. So 2,000,000 units × 512,000
                    // bytes ÷ 1e9 gives 1024 GB.
                    r.N["writtenGB"]= Math.Round(smart.Nvme.DataUnitsWritten * 512000.0 / 1e9);
                }
                else { Raw("realloc", 5); Raw("pending", 197); Raw("uncorr", 198); Raw("reported", 187); Raw("crc", 199); }
            }
            return r;
        }

        public static void AddScan(HistoryRecord r, ScanResult s)
        {
            r.N["scanBlocks"] = s.BlocksDone;  r.N["scanTotal"] = s.BlocksTotal;
            r.N["scanQuick"]  = s.Quick ? 1 : 0;  r.N["scanDone"] = s.Completed ? 1 : 0;
            // Stores one key per bucket (b0, b1, …). Slow later adds up b2 to b4.
            for (int i = 0; i < s.Buckets.Length; i++) r.N["b" + i] = s.Buckets[i];
            r.N["unreadable"] = s.Errors;
            r.N["scanSec"]    = Math.Round(s.Seconds);
            // Throughput is stored only for full scans that took measurable time. For example,
            // 10,000 blocks × 1,048,576 bytes ÷ 1e6 ÷ 100 s gives 104.9 MB/s.
            if (s.Seconds > 0 && !s.Quick) r.N["scanMbps"] = Math.Round(s.BlocksDone * (double)s.BlockSize / 1e6 / s.Seconds, 1);
            if (s.Temp.Max != null) r.N["tempMax"] = (int)s.Temp.Max;
            if (s.Aborted.Length > 0) r.S["aborted"] = s.Aborted;
            // A refresh made during the scan is stored in the same record, under the same rf keys
            // a standalone refresh uses.
            if (s.Refreshed.Total > 0) AddRefresh(r, s.Refreshed);
        }

        public static void AddBench(HistoryRecord r, BenchResult b)
        {
            // Speed returns its values in the order min, max, avg, which this deconstruction
            // follows.
            var (min, max, avg) = b.Speed();
            r.N["benchMin"] = Math.Round(min, 1);  r.N["benchAvg"] = Math.Round(avg, 1);  r.N["benchMax"] = Math.Round(max, 1);
            r.N["access"]   = Math.Round(b.AccessAvg(), 3);
            r.N["benchErrors"] = b.Errors;  r.N["benchWhole"] = b.Whole ? 1 : 0;  r.N["benchDone"] = b.Completed ? 1 : 0;
            // If a scan was also added to this record, this overwrites the scan's tempMax.
            if (b.Temp.Max != null) r.N["tempMax"] = (int)b.Temp.Max;
        }

        public static void AddRefresh(HistoryRecord r, RefreshResult f)
        {
            r.N["rfTotal"]    = f.Total;   r.N["rfRewritten"] = f.Rewritten;   r.N["rfFaster"]  = f.Faster;
            r.N["rfSkipped"]  = f.Skipped; r.N["rfFailed"]    = f.VerifyFailed;  r.N["rfWhole"]  = f.Whole ? 1 : 0;
            // AddScan writes the same "aborted" key, so whichever runs last wins.
            if (f.Aborted.Length > 0) r.S["aborted"] = f.Aborted;
        }

        /// <summary>A short check has no business before the drive has had time to change: under twelve hours apart, only a changed counter counts.</summary>
        public static bool WorthChecking(List<HistoryRecord> all, HistoryRecord now)
        {
            // A record with no error counter, life or hours has nothing to compare, so it is never
            // worth checking.
            if (!now.N.Keys.Any(k => Counters.Any(c => c.key == k) || k == "life" || k == "hours")) return false;   // nothing to read
            var last = all.LastOrDefault();
            // The list is taken as oldest first, because Append always adds at the end.
            if (last == null || (now.Time - last.Time).TotalHours >= 12) return true;                 // first check, or twelve hours on
            var lastSmart = all.LastOrDefault(r => Counters.Any(c => r.N.ContainsKey(c.key)));    // a test has no counters unless SMART could be read
            if (lastSmart == null) return true;                                                   // this is the first record to have them; the hours alone prove nothing
            // Only counters present in both records are compared. Any change, up or down, makes
            // the check worthwhile.
            return Counters.Any(c => now.Get(c.key) is double a && lastSmart.Get(c.key) is double b && a != b);
        }

        /// <summary>True when any counter rose between two records - the things that mean the drive is getting worse.</summary>
        public static bool Grew(HistoryRecord before, HistoryRecord now)
            => Counters.Any(c => now.Get(c.key) is double a && before.Get(c.key) is double b && a > b);

        // ---- reading ---------------------------------------------------------
        static string Day(DateTime t) => t.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        /// <summary>
        /// Buckets 2 to 4 added together, with a missing bucket counted as 0. Trend counts the
        /// current scan the same way.
        /// </summary>
        static int Slow(HistoryRecord r) => (int)(r.Get("b2") ?? 0) + (int)(r.Get("b3") ?? 0) + (int)(r.Get("b4") ?? 0);

        /// <summary>
        /// Notes about the drive's history - how wear and error counters moved over time
        /// (the trend of a counter matters more than one reading), and what became of the last full scan.
        /// </summary>
        public static List<Finding> Trend(List<HistoryRecord> past, HistoryRecord now, ScanResult scan)
        {
            var notes = new List<Finding>();
            if (past.Count == 0) return notes;
            // Only records holding at least one counter can serve as a baseline.
            var withSmart = past.Where(r => Counters.Any(c => r.N.ContainsKey(c.key))).ToList();
            // Uses the newest counter record at least twelve hours old, or the oldest one if none
            // is. For example, with records at 0 h, 20 h and 30 h and now at 36 h, the baseline is
            // the 20 h record. If every record is under twelve hours old, the 0 h record is used.
            var baseline = withSmart.LastOrDefault(r => (now.Time - r.Time).TotalHours >= 12) ?? withSmart.FirstOrDefault();
            if (baseline != null)
            {
                bool compared = false; bool grew = false;
                foreach (var (key, label) in Counters)
                {
                    if (now.Get(key) is double a && baseline.Get(key) is double b)
                    {
                        compared = true;
                        if (a > b) { grew = true; notes.Add(new Finding { Level = Level.Caution,
                            Text = $"{label} grew from {b:N0} to {a:N0} since {Day(baseline.Time)} - the drive is getting worse." }); }
                    }
                }
                // A drop in flash life is reported as a plain note, not a caution.
                if (now.Get("life") is double l && baseline.Get("life") is double l0 && l < l0)
                    notes.Add(new Finding { Level = Level.None, Text = $"Flash endurance left went from {l0:0} % to {l:0} % since {Day(baseline.Time)}." });
                // Reassures only when at least one counter could be compared and none rose.
                // Counters that fell count as no growth.
                if (compared && !grew) notes.Add(new Finding { Level = Level.None, Text = $"No error counter has grown since {Day(baseline.Time)} ({past.Count} record(s) in the history)." });
            }
            // The current scan's counts are compared only when the scan finished and was not
            // quick.
            if (scan != null && scan.Completed && !scan.Quick)     // a quick pass has nothing to compare - the whole-drive counts are only ever worth the full read
            {
                // Get returns a nullable value, so a record missing either key fails both tests
                // and is passed over.
                var last = past.LastOrDefault(r => r.Get("scanDone") == 1 && r.Get("scanQuick") == 0);
                if (last != null)
                {
                    int slow = 0; for (int i = 2; i <= 4; i++) slow += scan.Buckets[i];
                    string what = $"{Slow(last):N0} slow and {(last.Get("unreadable") ?? 0):N0} unreadable block(s)";
                    // The refresh count is mentioned only when the earlier scan also rewrote
                    // blocks.
                    if ((last.Get("rfRewritten") ?? 0) > 0) what += $", and {last.Get("rfRewritten"):N0} were refreshed";
                    notes.Add(new Finding { Level = Level.None, Text = $"The full block test on {Day(last.Time)} found {what}; this one {slow:N0} slow and {scan.Errors:N0} unreadable." });
                }
            }
            return notes;
        }

        /// <summary>
        /// Builds the one-line label for each kind of event. Any other event, including none, is
        /// shown as "SMART read".
        /// </summary>
        public static string Describe(HistoryRecord r)
        {
            switch (r.Event)
            {
                case "scan":
                    // Comparing a missing value with 1 gives false, so a record without scanQuick
                    // is labelled a full test and one without scanDone is "not finished".
                    return (r.Get("scanQuick") == 1 ? "Quick block test" : "Full block test")
                         + (r.Get("scanDone") == 1 ? "" : " (not finished)")
                         + $": {Slow(r):N0} slow, {(r.Get("unreadable") ?? 0):N0} unreadable"
                         + (r.Get("scanMbps") is double m ? $", {m:0} MB/s" : "")
                         + (r.Get("tempMax")  is double t ? $", up to {t:0} °C" : "")
                         + (r.Get("rfTotal") > 0 ? $"; {(r.Get("rfRewritten") ?? 0):N0} slow block(s) refreshed" : "");
                // Missing figures are shown as 0, not left out.
                case "bench":
                    return $"Benchmark: {(r.Get("benchAvg") ?? 0):0.0} MB/s average, access {(r.Get("access") ?? 0):0.00} ms"
                         + (r.Get("benchErrors") > 0 ? $", {r.Get("benchErrors"):N0} read error(s)" : "");
                case "refresh":
                    return $"Slow blocks refreshed: {(r.Get("rfRewritten") ?? 0):N0} of {(r.Get("rfTotal") ?? 0):N0} rewritten"
                         + (r.Text("aborted").Length > 0 ? " - aborted" : "");
                // Reads the same rf keys as "refresh", but also reports blocks skipped as
                // unreadable.
                case "whole":
                    return $"Whole drive refreshed: {(r.Get("rfRewritten") ?? 0):N0} of {(r.Get("rfTotal") ?? 0):N0} blocks rewritten"
                         + (r.Get("rfSkipped") > 0 ? $", {r.Get("rfSkipped"):N0} unreadable left alone" : "")
                         + (r.Text("aborted").Length > 0 ? " - aborted" : "");
                // An "ok" value of anything other than 1, including a missing value, is shown as
                // failed.
                case "trim":
                    return "TRIM run on " + r.Text("volumes")
                         + (r.Get("trimOk") == 1 ? "" : " - failed");
            }
            return "SMART read";
        }
    }

    /// <summary>
    /// Drive and Tab start at -1. The strings start empty and the Run list starts empty, not null.
    /// </summary>
    internal sealed class Options
    {
        public bool   Demo;
        public string File = "";
        public int    Drive = -1;
        public int    Tab = -1;
        public List<string> Run = new List<string>();
        public string Report = "";
        public string History = "";
    }

    /// <summary>
    /// What has been read from a drive so far.
    /// Null means that part is still to be run, or that the drive did not let us read it.
    /// </summary>
    internal sealed class DriveState
    {
        public SmartData     Smart;
        public BenchResult   Bench;
        public ScanResult    Scan;
        public HealthReport  Health;
        /// <summary>
        /// Starts as an empty list, so callers can read it before any history has been loaded.
        /// </summary>
        public List<HistoryRecord> History = new List<HistoryRecord>();   // the drive's earlier tests
        public int           PastCount;
        public bool          HistoryLoaded;
        public bool          WholeNoteShown;
        public string        WholeNote = "";
    }
}
