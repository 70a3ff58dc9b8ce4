using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DiskProbe.Tests
{
    public class EngineTests
    {
        const int MB = 1 << 20;

        // Blocks of 1 MB that take the given times; NaN is a read that fails with error 23.
        sealed class Script : BlockSource
        {
            readonly double[] _ms;
            /// <summary>
            /// One MB per entry; offset / MB picks the entry for a read.
            /// </summary>
            public Script(params double[] ms) { _ms = ms; Length = ms.Length * (long)MB; SectorSize = 512; }
            public override int Read(long offset, int bytes, out double milliseconds)
            {
                double ms = _ms[offset / MB];
                // Reads of 64 KiB or less are access probes: they always succeed in 0.5 ms. Larger
                // reads take the scripted time, and a NaN entry fails after 3000 ms.
                milliseconds = bytes <= 64 << 10 ? 0.5 : double.IsNaN(ms) ? 3000 : ms;
                return bytes > 64 << 10 && double.IsNaN(ms) ? 23 : 0;
            }
        }

        static DriveState StateWith(Ui ui, Func<DriveState, bool> has) =>
            ui.On(() => ui.Field<Dictionary<string, DriveState>>("_states").Values.FirstOrDefault(has));

        [Fact]
        public void QuickBenchmarkOfTheSimulatedDriveDrawsLineAndDots()
        {
            using (var ui = new Ui("/demo", "/drive", "2", "/run", "bench"))
            {
                Assert.True(ui.WaitFor(() => ui.Log.Contains("Benchmark finished"), 120), ui.Log);
                var b = StateWith(ui, s => s.Bench != null).Bench;
                var (min, max, avg) = b.Speed();
                // A quick benchmark draws 120 transfer points and 120 access dots.
                Assert.Equal(120, b.Transfer().Length);
                Assert.Equal(120, b.Access().Length);
                Assert.True(min > 0 && min < avg && avg < max);
                // Accepts 14.5 ms give or take 55 %.
                Assert.InRange(b.AccessAvg(), 14.5 * 0.45, 14.5 * 1.55);
                Assert.Equal("41 °C", b.Temp.Range);
                Assert.Contains("Access", ui.On(() => ui.Field<Label>("_lblBench").Text));
            }
        }

        [Fact]
        public void FullBlockTestFindsTheFlawsWhereTheProfilePutsThemAndAFileHasNone()
        {
            var d = DemoProfile.Drives()[2];
            var res = new ScanResult();
            var log = new ConcurrentQueue<string>();
            using (var src = BlockSource.Open(d, MB))
                DiskTests.RunScan(src, res, false, CancellationToken.None, log, () => { }, new TempSampler(d, res.Temp));

            // Length rounded down to whole 4096-byte units. Ceiling counts a last partial MB as a
            // block.
            double length = d.Size / 4096 * 4096;
            // A block's place as a fraction of the drive, which is how the profile states its
            // ranges.
            bool In((double From, double To)[] ranges, long block) => ranges.Any(r => block * MB / length >= r.From && block * MB / length < r.To);
            Assert.True(res.Completed);
            Assert.Equal((long)Math.Ceiling(length / MB), res.BlocksDone);
            Assert.True(res.Errors > 10);
            Assert.All(Enumerable.Range(0, res.Cells.Length).Where(i => res.Cells[i] == 6), i => Assert.True(In(d.Demo.Bad, i)));
            var slow = res.PendingSlow();
            Assert.All(slow, s => Assert.True(In(d.Demo.Slow, s.Offset / MB)));
            Assert.All(d.Demo.Slow, r => Assert.Contains(slow, s => In(new[] { r }, s.Offset / MB)));
            // Bands 2 to 4 hold every block from 100 ms up, which are exactly the blocks kept as
            // slow.
            Assert.Equal(res.Buckets[2] + res.Buckets[3] + res.Buckets[4], slow.Length);
            Assert.Equal(res.Errors, log.Count(l => l.StartsWith("Unreadable block at LBA ")));
            // The drive warmed under load, read every half minute of test time.
            Assert.InRange(res.Temp.Max ?? 0, 42, 47);
            // One sample per 30 s of test time at most. The lower bound allows spacing of up to 34
            // s, and the +1 covers a first sample at the start.
            Assert.InRange(res.Temp.Points().Length, (int)(res.Seconds / 34), (int)(res.Seconds / 30) + 1);

            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, new byte[16 * MB]);
                var f = DriveEnumerator.FromFile(file);
                var fres = new ScanResult();
                using (var src = BlockSource.Open(f, MB))
                    DiskTests.RunScan(src, fres, false, CancellationToken.None, log, () => { }, new TempSampler(f, fres.Temp));
                Assert.True(fres.Completed);
                Assert.Equal(16, fres.BlocksDone);
                Assert.Equal(0, fres.Errors);
                Assert.Equal(0, fres.Buckets[4]);
                // A file has no temperature readings, so the range stays empty.
                Assert.Equal("", fres.Temp.Range);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void StopLeavesATestNotCompleted()
        {
            var cts = new CancellationTokenSource();
            var res = new ScanResult();
            var d = DemoProfile.Drives()[0];
            using (var src = BlockSource.Open(d, MB))
                DiskTests.RunScan(src, res, false, cts.Token, new ConcurrentQueue<string>(), () => { if (res.BlocksDone == 10) cts.Cancel(); }, new TempSampler(d, res.Temp));
            Assert.False(res.Completed);
            Assert.Equal(10, res.BlocksDone);
            Assert.Equal(0, res.Cells[10]);

            var bench = new BenchResult();
            using (var src = BlockSource.Open(d, MB))
                DiskTests.RunBenchmark(src, bench, true, cts.Token, new ConcurrentQueue<string>(), new TempSampler(d, bench.Temp));
            Assert.False(bench.Completed);
            Assert.Equal(0, bench.Progress);
        }

        [Fact]
        public void BlocksFallIntoBandsAtTheirLimitsAndSlowOnesWaitForTheRefresh()
        {
            var res = new ScanResult();
            var log = new ConcurrentQueue<string>();
            var d = DemoProfile.Drives()[2];
            using (var src = new Script(24.9, 25, 99.9, 100, 249.9, 250, 999.9, 1000, double.NaN))
                DiskTests.RunScan(src, res, false, CancellationToken.None, log, () => { }, new TempSampler(d, res.Temp));
            // 24.9 ms is band 0, cell 1; each limit value starts the next band; the NaN block is
            // cell 6, unreadable.
            Assert.Equal(new byte[] { 1, 2, 2, 3, 3, 4, 4, 5, 6 }, res.Cells);
            // Only the eight readable blocks are counted here; the unreadable one goes to Errors
            // instead.
            Assert.Equal(new[] { 1, 2, 2, 2, 1 }, res.Buckets);
            Assert.Equal(1, res.Errors);
            Assert.Equal(new[] { "Under 25 ms", "Under 100 ms", "Under 250 ms", "Under 1 s", "Over 1 s" }, Enumerable.Range(0, 5).Select(ScanResult.BucketLabel));
            // Slow means 100 ms and up, so blocks 3 to 7; the unreadable block 8 is not among
            // them.
            Assert.Equal(new long[] { 3, 4, 5, 6, 7 }, res.PendingSlow().Select(s => s.Offset / MB));
            Assert.All(res.PendingSlow(), s => Assert.Equal(MB, s.Bytes));
            // LBA = offset / 512: block 3 is LBA 6,144.
            Assert.Contains(log, l => l.StartsWith("Slow block at LBA " + (3L * MB / 512).ToString("N0")));
            Assert.StartsWith("LBA " + (8L * MB / 512).ToString("N0"), res.BadBlocks().Single());
            // Seconds is the sum of read times, with the failed read counting its 3000 ms.
            Assert.Equal((24.9 + 25 + 99.9 + 100 + 249.9 + 250 + 999.9 + 1000 + 3000) / 1000, res.Seconds, 6);
            // As if a refresh had handled the first two slow blocks found.
            res.RefreshedCount += 2;
            Assert.Equal(3, res.PendingSlowCount);
            Assert.Equal(new long[] { 5, 6, 7 }, res.PendingSlow().Select(s => s.Offset / MB));

            // In the benchmark a failed read is an error and a gap in the line.
            var bench = new BenchResult();
            using (var src = new Script(10, 10, double.NaN, 10))
                DiskTests.RunBenchmark(src, bench, true, CancellationToken.None, log, new TempSampler(d, bench.Temp));
            Assert.True(bench.Completed);
            Assert.Equal(1, bench.Errors);
            Assert.Equal(4, bench.Transfer().Length);
            // The failed block is the third of four, so its place falls in 0.5 to 0.75.
            Assert.InRange(bench.Transfer().Single(p => float.IsNaN(p.Y)).X, 0.5, 0.75);
            // Every access probe is a small read, answered in 0.5 ms.
            Assert.Equal(0.5, bench.AccessAvg(), 6);
        }

        [Fact]
        public void RunWritesReportAndHistoryAndCloses()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dp-engine-" + Guid.NewGuid().ToString("N"));
            string report = dir + ".html";
            try
            {
                // The runs end by writing the report and closing the window.
                using (var ui = new Ui("/demo", "/drive", "2", "/history", dir, "/run", "quick,bench", "/report", report))
                    Assert.True(ui.WaitClosed(180), "the window stayed open");
                string html = File.ReadAllText(report);
                Assert.Contains("<h2>Block test</h2>", html);
                // The quick block test samples 10,000 blocks.
                Assert.Contains("Quick (sampled) &middot; " + 10000.ToString("N0") + " of ", html);
                Assert.Contains("<h2>Benchmark</h2>", html);
                string hist = File.ReadAllText(Directory.GetFiles(dir, "*.json").Single());
                Assert.Contains("\"event\":\"scan\"", hist);
                Assert.Contains("\"event\":\"bench\"", hist);
            }
            finally
            {
                // FolderOverride is static; it is reset so later tests do not write into the
                // deleted folder.
                History.FolderOverride = null;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                File.Delete(report);
            }
        }
    }
}
