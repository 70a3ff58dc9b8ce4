using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DiskProbe;

// What a benchmark measured so far. The window reads it while the test fills it in.
internal sealed class BenchResult
{
    public bool Whole, Completed;
    public string Aborted = "";
    public int Errors;
    public double Seconds, Progress;
    public TempLog Temp { get; } = new TempLog();
    internal SpeedLine? Line;
    private readonly List<PointF> _access = new();

    // Min, max and average of the transfer rate, MB/s.
    public (double Min, double Max, double Avg) Speed()
    {
        // NaN points are gaps left by failed reads. Skipping them keeps one failure from making
        // min, max and average NaN. With no points at all, the result is all zeros.
        var ys = Transfer().Where(p => !float.IsNaN(p.Y)).Select(p => (double)p.Y).ToArray();
        return ys.Length == 0 ? (0, 0, 0) : (ys.Min(), ys.Max(), ys.Average());
    }

    public double AccessAvg()
    {
        var ys = Access().Where(p => !float.IsNaN(p.Y)).ToArray();
        return ys.Length == 0 ? 0 : ys.Average(p => p.Y);
    }

    public PointF[] Transfer() => Line?.Points() ?? new PointF[0];

    /// <summary>
    /// Copied under the lock, so the window can read while the test thread keeps adding.
    /// </summary>
    public PointF[] Access() { lock (_access) return _access.ToArray(); }

    internal void AddAccess(double place, double ms) { lock (_access) _access.Add(new PointF((float)place, (float)ms)); }
}

// What a block test found so far: a cell and a band per block, the slow and unreadable ones.
internal sealed class ScanResult
{
    // Upper limits of the bands in ms; from Limits[1] on a block is slow.
    public static readonly int[] Limits = { 25, 100, 250, 1000 };
    private const int Listed = 100;          // unreadable blocks named in the report

    /// <summary>
    /// Band indexes past the last limit are the open top band: band 4 gives "Over 1 s".
    /// </summary>
    public static string BucketLabel(int band) => band < Limits.Length ? "Under " + Ms(Limits[band]) : "Over " + Ms(Limits[Limits.Length - 1]);

    private static string Ms(int ms) => ms >= 1000 ? ms / 1000 + " s" : ms + " ms";

    public static Band BandOf(double ms)
    {
        // Each limit is an exclusive upper bound: 24.9 ms is band 0, 25 ms is band 1, and 1000 ms
        // is band 4.
        int b = 0;
        while (b < Limits.Length && ms >= Limits[b]) b++;
        return (Band)b;
    }

    public long BlocksDone, BlocksTotal;
    public int BlockSize, Errors, RefreshedCount;
    /// <summary>
    /// There are Limits.Length + 1 counters, one for each band BandOf can return.
    /// </summary>
    public int[] Buckets = new int[5];
    public byte[] Cells = new byte[0];          // 0 not read, 1..5 band + 1, 6 unreadable
    public bool Completed, Quick;
    public string Aborted = "", RefreshNote = "";
    public double Seconds, Position, CurrentMbps;
    public TempLog Temp { get; } = new TempLog();
    public RefreshResult Refreshed { get; } = new RefreshResult();
    internal SpeedLine? Line;
    private readonly List<SlowBlock> _slow = new();
    private readonly List<string> _bad = new();

    public PointF[] Speed() => Line?.Points() ?? new PointF[0];

    public string[] BadBlocks() { lock (_bad) return _bad.ToArray(); }

    // The slow blocks found that no refresh has handled yet; RefreshedCount of them, from the
    // first found on, have been.
    public SlowBlock[] PendingSlow() { lock (_slow) return _slow.Skip(RefreshedCount).ToArray(); }

    /// <summary>
    /// Never negative, even if RefreshedCount is raised past the number of slow blocks found.
    /// </summary>
    public int PendingSlowCount { get { lock (_slow) return Math.Max(0, _slow.Count - RefreshedCount); } }

    internal void AddSlow(SlowBlock b) { lock (_slow) _slow.Add(b); }

    /// <summary>
    /// Only the first Listed blocks are kept; later ones are dropped.
    /// </summary>
    internal void AddBad(string where) { lock (_bad) if (_bad.Count < Listed) _bad.Add(where); }
}
