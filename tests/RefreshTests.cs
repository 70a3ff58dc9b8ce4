/*
 * Checks the rewrite of slow blocks on image files: the data stays the same, the result's counts,
 * stopping, summing results, a whole-drive run from the command line, and which drives the refresh
 * and TRIM refuse. Image files take the place of drives: a fixed seed fills them, a SHA-256 sum
 * taken before and after proves the bytes unchanged, and an old write time proves a write
 * happened.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace DiskProbe.Tests
{
    public class RefreshTests
    {
        // An image file of random bytes, last written long ago so a rewrite shows.
        static string Image(string dir, int mb)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "img.bin");
            // mb << 20 is mb MiB, so 4 gives 4,194,304 bytes.
            var bytes = new byte[mb << 20];
            new Random(5).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1));
            return path;
        }

        static string Sum(string path)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
        }

        [Fact]
        public void SlowBlocksOfAFileAreRewrittenUnchangedAndStopHolds()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dp-refresh-" + Guid.NewGuid().ToString("N"));
            try
            {
                string img = Image(dir, 4);
                string before = Sum(img);
                var d = DriveEnumerator.FromFile(img);
                // Two blocks inside the file and one past its end, which can't be read.
                var blocks = new[] { 0L, 3L << 20, 9L << 20 }.Select(o => new SlowBlock { Offset = o, Bytes = 1 << 20 }).ToArray();
                var log = new ConcurrentQueue<string>();
                var res = new RefreshResult { Total = blocks.Length };
                DiskRefresh.Run(d, blocks, res, CancellationToken.None, log);

                Assert.Equal(before, Sum(img));
                Assert.Equal(4L << 20, new FileInfo(img).Length);
                Assert.True(File.GetLastWriteTimeUtc(img).Year > 2020, "nothing was written");
                // All three blocks count as done; the two inside the file are rewritten and read
                // faster afterwards, while the one at 9 MiB, past the 4 MiB end, is skipped.
                Assert.Equal((3, 3, 2, 2, 1, 0, false, ""), (res.Total, res.Done, res.Rewritten, res.Faster, res.Skipped, res.VerifyFailed, res.Stopped, res.Aborted));
                // One MiB is counted for each block, the skipped one included.
                Assert.Equal(3L << 20, res.BytesDone);
                // LBA 2,304 is the third block's 9 MiB offset, 9,437,184 bytes, divided by 4,096.
                Assert.Contains(log, l => l.StartsWith("LBA 2,304: unreadable"));
                Assert.Equal("2 of 3 block(s) rewritten, 2 now read in under 100 ms, 1 unreadable left alone.", res.Summary());

                var stopped = new RefreshResult { Total = blocks.Length };
                // A token created already cancelled stops the run before it handles any block.
                DiskRefresh.Run(d, blocks, stopped, new CancellationToken(true), log);
                Assert.True(stopped.Stopped);
                Assert.Equal(0, stopped.Done);

                // The block test's note sums every run made during and after it: a stopped run,
                // then one for the blocks it left, counts each block once.
                var all = new RefreshResult();
                // Both results carry Total 3, yet the sum still reads "2 of 3".
                all.Add(stopped);
                all.Add(res);
                Assert.Equal("2 of 3 block(s) rewritten, 2 now read in under 100 ms, 1 unreadable left alone.", all.Summary());
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void WholeDriveRefreshOfAFileFromTheCommandLine()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dp-whole-" + Guid.NewGuid().ToString("N"));
            try
            {
                string img = Image(dir, 8), report = Path.Combine(dir, "report.html");
                string before = Sum(img);
                // The window runs the named tests, writes the report and closes itself, which
                // WaitClosed must see.
                using (var ui = new Ui("/file", img, "/run", "full,whole", "/report", report, "/history", Path.Combine(dir, "h")))
                    Assert.True(ui.WaitClosed(), "the window did not close after the runs");

                Assert.Equal(before, Sum(img));
                Assert.True(File.GetLastWriteTimeUtc(img).Year > 2020, "nothing was written");
                string html = File.ReadAllText(report);
                Assert.Contains("<h2>Refresh of the whole drive</h2>", html);
                Assert.Contains("Whole drive refresh: 8 of 8 block(s) rewritten", html);
                Assert.Contains("Refresh of the whole drive finished in", html);
                Assert.Contains("blocks were then rewritten with their own data", html);
            }
            finally { History.FolderOverride = null; Directory.Delete(dir, true); }
        }

        [Fact]
        public void SimulatedDrivesAndTheWrongDrivesAreRefused()
        {
            var demo = DemoProfile.Drives()[1];
            var file = new DriveInfoEx { Path = "/tmp/x.img", Model = "x.img", IsFile = true, Size = 1 << 20 };
            // Refusal gives "" when the drive is allowed and a reason otherwise; an image file may
            // be refreshed but not trimmed.
            Assert.Contains("simulated", DiskRefresh.Refusal(demo));
            Assert.Equal("", DiskRefresh.Refusal(file));

            // Each SSD case below differs from the accepted one at the end in one way: no drive
            // letters, bus 7, or TRIM reported as absent.
            DriveInfoEx Ssd(int bus, string letters, bool? trim) =>
                new DriveInfoEx { Model = "SSD X", BusType = bus, Rpm = 1, Letters = letters, Trim = trim };
            Assert.Contains("simulated", TrimRunner.Refusal(demo));
            Assert.Contains("image file", TrimRunner.Refusal(file));
            Assert.Contains("not an SSD", TrimRunner.Refusal(new DriveInfoEx { Model = "HDD", BusType = 11, Rpm = 7200, Letters = "E:" }));
            Assert.Contains("no volume", TrimRunner.Refusal(Ssd(11, "", true)));
            // This drive also reports no TRIM, yet the USB reason is the one expected, so that
            // check comes first.
            Assert.Contains("USB enclosure", TrimRunner.Refusal(Ssd(7, "F:", false)));
            Assert.Contains("does not report TRIM", TrimRunner.Refusal(Ssd(11, "F:", false)));
            // Two letters on bus 17 with TRIM unknown are accepted.
            Assert.Equal("", TrimRunner.Refusal(Ssd(17, "F: G:", null)));
        }
    }
}
