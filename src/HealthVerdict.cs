using System;
using System.Collections.Generic;
using System.Linq;

namespace DiskProbe
{
    internal sealed class Finding
    {
        public Level Level { get; init; }
        public string Text { get; init; } = "";
    }

    internal sealed class HealthReport
    {
        public Level Level { get; set; }
        public int? TemperatureC { get; set; }
        public int? LifePercent { get; set; }
        public long? PowerOnHours { get; set; }
        public long? PowerCycles { get; set; }

        /// <summary>
        /// Level.None shows as UNKNOWN, meaning there was no basis for a verdict.
        /// </summary>
        public string Headline => Level switch
        {
            Level.Good => "GOOD",
            Level.Caution => "CAUTION",
            Level.Bad => "BAD",
            _ => "UNKNOWN",
        };

        public string Summary => Level switch
        {
            Level.Good => "The drive is healthy.",
            Level.Caution => "The drive works, but shows wear or early warning signs. Back up and keep an eye on it.",
            Level.Bad => "The drive is failing or about to. Back up now and replace it.",
            _ => "Not enough data for a verdict - run the block test.",
        };

        public void Add(Level level, string text)
        {
            Findings.Add(new Finding { Level = level, Text = text });
            // The verdict only ever rises: a GOOD finding after a CAUTION one leaves CAUTION.
            // Findings appended straight to Findings bypass this and never change the verdict.
            if (level > Level) Level = level;
        }

        public List<Finding> Findings { get; } = new();
    }

    // Turns SMART attributes, temperature and the block test into a single verdict.
    internal static class HealthEvaluator
    {
        static string SlowBlocksNote(ScanResult scan)
        {
            // The bucket ranges are defined by the scan itself, so name them from
            // there instead of hard-coding "150-3000 ms" in two places.
            int slow = scan.Buckets[SlowFromBucket] + scan.Buckets[3];
            // Null means no blocks in buckets 2 and 3, and the caller then adds no note.
            if (slow == 0) return null;
            int lo = ScanResult.Limits[1];
            int hi = ScanResult.Limits[ScanResult.Limits.Length - 1];
            string note = $"{slow:N0} block(s) took {lo}-{hi} ms to read";

            // And whether they are grouped, because that is what tells a failing
            // region apart from noise: ten unrelated slow blocks are nothing, ten
            // slow blocks in one place are a weak head / damaged zone.
            byte[] cells = scan.Cells;
            int[] where = new int[5];
            int n = 0;
            for (int i = 0; i < cells.Length; i++)
            {
                int b = cells[i] - 1;
                // Cells hold the bucket number plus one, so an unscanned cell (0) gives -1 and is
                // skipped. Bucket 4 is left out here because Evaluate reports it on its own as
                // weak sectors. The fifth is i * 5 / Length, done in long so that i * 5 cannot
                // overflow, and capped at 4 for the last cell.
                if (b >= SlowFromBucket && b < 4)
                {
                    where[Math.Min(4, (int)(i * 5L / cells.Length))]++;
                    n++;
                }
            }
            // Fewer than five slow blocks are too few to call a cluster.
            if (n >= 5)
            {
                for (int i = 0; i < 5; i++)
                {
                    // At most one fifth can hold 80 % of the blocks, so the first match is the
                    // only one. With n = 10 a fifth needs 8 of them.
                    if (where[i] >= n * SlowClusterShare)
                    {
                        // For i = 2 this reads "40-60 %".
                        note += $", mostly in the {i * 20}-{(i + 1) * 20} % part of the drive";
                        break;
                    }
                }
            }
            return note + ". Not a fault by itself - repeat the test; slow blocks that stay in the same place are worth watching.";
        }

        // A verdict needs at least this many damaged sectors to be BAD. A few bad
        // sectors are a warning; a hundred means the surface is gone.
        const int ManyBadSectors = 100;

        // Temperature thresholds. Above these the drive is running outside what its
        // datasheet specifies, which is worth knowing about even when everything
        // else checks out fine.
        const int HddHotC = 55;
        const int SsdHotC = 70;

        // SSD endurance below this percentage means the controller has exhausted or
        // nearly exhausted its spare flash, and writes will become unreliable.
        const int LifeLowPercent = 10;
        const int NvmeUsedHighPercent = 90;

        // The first scan bucket that counts as "slow".
        const int SlowFromBucket = 2;

        // Slow blocks are "in one place" when this share of them fall in the same
        // fifth of the drive.
        const double SlowClusterShare = 0.8;
        /// <summary>
        /// SMART is evaluated first because the temperature check below compares against the
        /// TemperatureC it sets.
        /// </summary>
        public static HealthReport Evaluate(DriveInfoEx d, SmartData smart, BenchResult bench, ScanResult scan,
            IEnumerable<Finding> trend = null)
        {
            var report = new HealthReport();

            // SMART attributes
            if (smart != null && smart.Available)
            {
                if (smart.Nvme != null)
                    EvaluateNvme(smart, report);
                else
                    EvaluateAta(d, smart, report);
            }

            // Block test. A "quick" run only looks at a sample of the drive, and
            // the findings say so.
            if (scan != null && scan.BlocksDone > 0)
            {
                string what = scan.Completed
                    ? (scan.Quick ? "quick block test" : "block test")
                    : "block test (stopped early)";
                if (scan.Errors > 0)
                    report.Add(Level.Bad, $"{scan.Errors:N0} unreadable block(s) found by the {what}.");

                int slow = scan.Buckets[4];
                if (slow > 0)
                    report.Add(Level.Caution, $"{slow:N0} block(s) took over {ScanResult.Limits[ScanResult.Limits.Length - 1]} ms to read - weak sectors.");

                // Blocks can be slow without failing; that is noted, not graded.
                string slowNote = SlowBlocksNote(scan);
                if (slowNote is not null) report.Add(Level.None, slowNote);

                // GOOD comes only from a completed run, so a stopped test never vouches for the
                // drive.
                if (scan.Errors == 0 && slow == 0 && scan.Completed)
                    report.Add(Level.Good, $"The {what} read {scan.BlocksDone:N0} blocks without errors.");
            }

            if (bench != null && bench.Errors > 0)
                report.Add(Level.Bad, $"{bench.Errors} read error(s) during the benchmark.");

            // Temperature. The ceiling follows the drive type: spinning platters like
            // being cooler than flash does, so an HDD is flagged earlier than an SSD.
            int hot = d.Kind == DriveKind.Hdd ? HddHotC : SsdHotC;
            int? worstTemp = null;
            string worstSource = "";
            if (scan?.Temp.Max is { } scanTemp) { worstTemp = scanTemp; worstSource = "block test"; }
            // The benchmark wins only when strictly hotter, so a tie is credited to the block
            // test.
            if (bench?.Temp.Max is { } benchTemp && benchTemp > (worstTemp ?? int.MinValue)) { worstTemp = benchTemp; worstSource = "benchmark"; }

            if (worstTemp is { } t)
            {
                // The load temperature is only flagged when the SMART reading was not already hot,
                // so the same heat is not reported twice. A missing SMART reading counts as 0.
                // Otherwise a rise of 5 °C or more is noted passively, for example SMART 40 °C and
                // load 46 °C.
                if (t >= hot && (report.TemperatureC ?? 0) < hot)
                    report.Add(Level.Caution, $"Temperature reached {t} °C during the {worstSource} - too hot under load, check the cooling.");
                else if (report.TemperatureC is { } now && t - now >= 5)
                    report.Findings.Add(new Finding { Level = Level.None, Text = $"Temperature rose to {t} °C during the {worstSource}." });
            }

            // Graded trend findings go through Add so they can raise the verdict; passive ones are
            // appended without touching it.
            if (trend != null)
                foreach (var f in trend)
                    if (f.Level > Level.None) report.Add(f.Level, f.Text); else report.Findings.Add(f);

            // TRIM, for flash drives that are really attached.
            if (d.Demo == null && !d.IsFile && d.Kind is DriveKind.Ssd or DriveKind.Nvme)
            {
                // Trim is a nullable bool, and null (unknown) produces no note.
                if (d.Trim == false)
                {
                    report.Findings.Add(new Finding
                    {
                        Level = Level.None,
                        Text = d.BusType == 7 // USB
                            ? "TRIM does not reach this drive through the USB enclosure. Fine for testing; for daily use, writes slow down over time."
                            : "The drive does not report TRIM support the way it is connected.",
                    });
                }
                else if (d.Trim == true && !TrimRunner.WindowsTrimOn())
                {
                    report.Findings.Add(new Finding
                    {
                        Level = Level.None,
                        Text = "Windows has TRIM switched off (DisableDeleteNotify = 1) - deleted space is not released to the SSD.",
                    });
                }
            }

            // Without SMART, say why, and only a complete block test can support GOOD.
            if (smart is null || !smart.Available)
            {
                // When SMART exists but is unavailable, its Error is expected to be non-null; an
                // empty Error falls back to the generic text.
                string how = smart is null || smart.Error.Length == 0
                    ? "SMART data is not available."
                    : smart.Error;
                // A quick block test samples the drive; only a complete run counts
                // as the surface having read fine on its own.
                bool surfaceRead = scan is { Completed: true, Quick: false, Errors: 0 };
                report.Findings.Insert(0, new Finding
                {
                    Level = Level.None,
                    Text = how + (surfaceRead ? " The verdict rests on the block test alone." : ""),
                });
                // Without SMART, a GOOD that does not rest on a full, error-free read drops to
                // UNKNOWN. CAUTION and BAD stand.
                if (report.Level == Level.Good && !surfaceRead) report.Level = Level.None;
            }
            else if (report.Level == Level.None)
            {
                // This is reached only when nothing at all was graded. A GOOD from the block test
                // skips it.
                report.Add(Level.Good, "No SMART attribute reports a problem.");
            }

            // Findings read better grouped by severity: anything to worry about
            // first, the reassuring parts last, and passive notes (the "nothing went
            // wrong" rows) at the end.
            var sorted = report.Findings.OrderByDescending(f => f.Level).ToList();
            // The sort must be materialized before Clear, because the query reads Findings lazily
            // and would see an empty list. OrderByDescending is stable, so findings of equal level
            // keep their insertion order. The no-SMART note put at index 0 therefore stays first
            // among the passive rows.
            report.Findings.Clear();
            report.Findings.AddRange(sorted);
            return report;
        }

        static void EvaluateAta(DriveInfoEx d, SmartData s, HealthReport r)
        {
            // A drive that has declared its own failure is BAD regardless of
            // the individual attributes.
            if (s.DriveSaysFailing == true)
                r.Add(Level.Bad, "The drive itself predicts its failure (SMART status: threshold exceeded).");

            // A normalized value at or below its threshold is the drive saying so
            // itself — this is the firmware's own definition of "failing".
            // The thresholds themselves are vendor bytes that USB bridges do not
            // always pass through; when they are missing this check simply cannot
            // fire, which is better than calling a drive damaged off guessed data.
            foreach (var a in s.Attributes)
            {
                // Attribute marks are reset on every evaluation so marks from an earlier run do
                // not carry over.
                a.Level = Level.Good;
                if (a.Threshold > 0 && a.Current <= a.Threshold)
                {
                    a.Level = a.Prefail ? Level.Bad : Level.Caution;
                    a.Note = "below threshold";
                    r.Add(a.Level, $"{a.Name} ({a.Id}) is at {a.Current}, at or below its threshold of {a.Threshold}.");
                }
            }

            long damaged = 0;
            void Counter(int id, string what, bool countsAsDamage)
            {
                SmartAttr a = s.Find(id);
                if (a is null || a.Raw32 == 0) return;
                // Only 5, 197 and 198 add to the damage total. For example, 60 + 30 + 10 = 100
                // reaches BAD.
                if (countsAsDamage) damaged += a.Raw32;
                // This never lowers an attribute already marked BAD by the threshold check.
                if (a.Level < Level.Caution) { a.Level = Level.Caution; a.Note = "non-zero"; }
                r.Add(Level.Caution, $"{a.Raw32:N0} {what}.");
            }

            Counter(5,   "reallocated sector(s) - the drive has already replaced damaged ones", true);
            Counter(197, "sector(s) pending reallocation - currently unreadable or unstable", true);
            Counter(198, "offline uncorrectable sector(s)", true);
            Counter(187, "uncorrectable error(s) reported to the host", false);
            Counter(196, "reallocation event(s)", false);
            Counter(184, "end-to-end data path error(s)", false);

            if (d.Kind == DriveKind.Hdd)
                Counter(10, "spin-up retries - motor or power problem", false);

            // CRC errors stay a passive note and never affect the verdict.
            SmartAttr crc = s.Find(199);
            if (crc is not null && crc.Raw32 > 0)
            {
                crc.Note = "check the cable";
                r.Findings.Add(new Finding
                {
                    Level = Level.None,
                    Text = $"{crc.Raw32:N0} interface CRC error(s) - usually the SATA cable or port, not the drive.",
                });
            }

            // Many damaged sectors make the drive BAD, whatever the thresholds say.
            if (damaged >= ManyBadSectors)
            {
                foreach (int id in new[] { 5, 197, 198 })
                {
                    SmartAttr a = s.Find(id);
                    if (a is not null && a.Raw32 > 0) { a.Level = Level.Bad; a.Note = "too many"; }
                }
                r.Add(Level.Bad, $"{damaged:N0} damaged sectors in total - the surface is degrading.");
            }

            // Attribute 194 is preferred, and 190 is used only when 194 is absent.
            SmartAttr temp = s.Find(194) ?? s.Find(190);
            if (temp is not null)
            {
                // Only the low byte of the raw value is read as °C. A value of 0, or 120 and
                // above, is not taken as a reading.
                int c = (int)(temp.Raw & 0xFF);
                if (c > 0 && c < 120)
                {
                    r.TemperatureC = c;
                    int hot = d.Kind == DriveKind.Hdd ? HddHotC : SsdHotC;
                    if (c >= hot)
                    {
                        temp.Level = Level.Caution;
                        temp.Note = "hot";
                        r.Add(Level.Caution, $"Temperature is {c} °C - too hot, check the cooling.");
                    }
                }
            }

            // Everyday indicators, kept for the summary even when they are fine.
            SmartAttr hours = s.Find(9);
            if (hours != null) r.PowerOnHours = hours.Raw32;
            SmartAttr cycles = s.Find(12);
            if (cycles != null) r.PowerCycles = cycles.Raw32;

            // Remaining life on flash: the first wear attribute with a normalized
            // value between 1 and 100 is taken as the percentage left.
            if (d.Kind is DriveKind.Unknown or DriveKind.Ssd or DriveKind.Flash)
            {
                // The order is the priority. The first attribute with a usable value decides, and
                // later ones are not consulted.
                foreach (int id in new[] { 231, 169, 202, 177, 233 })
                {
                    SmartAttr a = s.Find(id);
                    // A value of 0 or above 100 is not a percentage, so the next candidate is
                    // tried.
                    if (a is null || a.Current is <= 0 or > 100) continue;
                    int life = a.Current;
                    // Attribute 169 sitting at 100 with a raw value of 1..100 reports
                    // the life in the raw value instead.
                    if (id == 169 && a.Current == 100 && a.Raw32 is >= 1 and <= 100)
                        life = (int)a.Raw32;

                    // Remaining life is recorded even when it is high enough to need no finding.
                    r.LifePercent = life;

                    if (life > LifeLowPercent) break;  // plenty left - nothing to report

                    if (a.Level < Level.Caution) { a.Level = Level.Caution; a.Note = "worn"; }
                    r.Add(Level.Caution, $"About {life} % of the flash endurance is left ({a.Name}).");
                    return;
                }
            }
        }

        static void EvaluateNvme(SmartData s, HealthReport r)
        {
            NvmeHealth n = s.Nvme;

            SmartAttr Find(string name) =>
                s.Attributes.FirstOrDefault(x => x.Name == name);

            void Mark(string name, Level level, string note)
            {
                SmartAttr x = Find(name);
                // Mark never lowers a level, so a later CAUTION cannot overwrite a BAD note on the
                // same row.
                if (x is not null && level > x.Level) { x.Level = level; x.Note = note; }
            }

            // Attribute levels are reset for the same reason as in the ATA path.
            foreach (var a in s.Attributes) a.Level = Level.Good;

            if ((n.CriticalWarning & 0x01) != 0) { r.Add(Level.Bad, "Available spare space has fallen below the threshold."); Mark("Critical warning", Level.Bad, "spare low"); }
            if ((n.CriticalWarning & 0x02) != 0) { r.Add(Level.Caution, "The drive reports a temperature outside its limits."); Mark("Critical warning", Level.Caution, "temperature"); }
            if ((n.CriticalWarning & 0x04) != 0) { r.Add(Level.Bad, "The drive reports degraded reliability (media or internal errors)."); Mark("Critical warning", Level.Bad, "degraded"); }
            if ((n.CriticalWarning & 0x08) != 0) { r.Add(Level.Bad, "The drive has switched to read-only mode."); Mark("Critical warning", Level.Bad, "read-only"); }
            if ((n.CriticalWarning & 0x10) != 0) { r.Add(Level.Caution, "The volatile memory backup has failed."); Mark("Critical warning", Level.Caution, "backup failed"); }

            if (n.AvailableSpare < n.SpareThreshold)
            {
                r.Add(Level.Bad, $"Available spare is {n.AvailableSpare} %, under the threshold of {n.SpareThreshold} %.");
                Mark("Available spare", Level.Bad, "below threshold");
            }

            if (n.PercentUsed >= 100)
            {
                // The counter passed its rating, not necessarily the drive: drives
                // keep working beyond the rated endurance.
                r.Add(Level.Caution, $"The drive has used {n.PercentUsed} % of its rated endurance - past the manufacturer's rating.");
                Mark("Percentage used", Level.Caution, "past rating");
            }
            else if (n.PercentUsed >= NvmeUsedHighPercent)
            {
                r.Add(Level.Caution, $"The drive has used {n.PercentUsed} % of its rated endurance.");
                Mark("Percentage used", Level.Caution, "worn");
            }

            if (n.MediaErrors > 0)
            {
                r.Add(Level.Caution, $"{n.MediaErrors:N0} media / data integrity error(s) recorded.");
                Mark("Media and data integrity errors", Level.Caution, "non-zero");
            }

            // TemperatureC is nullable. Null fails the pattern, and the plausibility range below
            // does not apply to this check.
            if (n.TemperatureC is >= SsdHotC)
            {
                r.Add(Level.Caution, $"Temperature is {n.TemperatureC} °C - too hot, check the cooling.");
                Mark("Temperature", Level.Caution, "hot");
            }

            // Only plausible readings reach the report summary.
            if (n.TemperatureC is > -50 and < 150) r.TemperatureC = n.TemperatureC;
            // PercentUsed can pass 100, so life is clamped at 0. For example, 130 % used gives 0.
            r.LifePercent = Math.Max(0, 100 - n.PercentUsed);
            // The counter is capped at 2^62 before the cast so a huge value cannot turn negative
            // as a long.
            r.PowerOnHours = (long)Math.Min(n.PowerOnHours, 1L << 62);
            r.PowerCycles = (long)Math.Min(n.PowerCycles, 1L << 62);
        }
    }
}
