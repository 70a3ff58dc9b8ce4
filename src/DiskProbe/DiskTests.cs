using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Threading;

namespace DiskProbe
{
    // Declared for the build; the test engine issue writes it.
    internal static class DiskTests
    {
        public static void RunBenchmark(BlockSource src, BenchResult res, bool whole, CancellationToken token, ConcurrentQueue<string> log, TempSampler temp) { }
        public static void RunScan(BlockSource src, ScanResult res, bool quick, CancellationToken token, ConcurrentQueue<string> log, Action betweenBlocks, TempSampler temp) { }
    }

    internal enum Band { Fast, Normal, Slow, Slower, VerySlow }

    internal sealed class SlowBlock
    {
        public long Offset;
        public int Bytes;
    }

    internal sealed class BenchResult
    {
        public bool Whole, Completed;
        public string Aborted = "";
        public int Errors;
        public double Seconds, Progress;
        public TempLog Temp { get; } = new TempLog();
        public (double, double, double) Speed() => (0, 0, 0);
        public double AccessAvg() => 0;
        public PointF[] Transfer() => new PointF[0];
        public PointF[] Access() => new PointF[0];
    }

    internal sealed class ScanResult
    {
        public static readonly int[] Limits = { 25, 100, 250, 1000 };
        public static string BucketLabel(int band) => "";
        public long BlocksDone, BlocksTotal;
        public int BlockSize, Errors, RefreshedCount;
        public int[] Buckets = new int[5];
        public byte[] Cells = new byte[0];
        public bool Completed, Quick;
        public string Aborted = "", RefreshNote = "";
        public double Seconds, Position, CurrentMbps;
        public TempLog Temp { get; } = new TempLog();
        public RefreshResult Refreshed { get; } = new RefreshResult();
        public PointF[] Speed() => new PointF[0];
        public string[] BadBlocks() => new string[0];
        public SlowBlock[] PendingSlow() => new SlowBlock[0];
        public int PendingSlowCount => 0;
    }

    internal sealed class TempLog
    {
        public int? Last, Max;
        public string Range => "";
        public PointF[] Points() => new PointF[0];
    }

    internal sealed class TempSampler
    {
        public TempSampler(DriveInfoEx d, TempLog log) { }
        public SmartData Latest;
    }
}
