using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace DiskProbe;

// The benchmark and the block test. Both only read. Their time is the sum of the times the source
// reports, so a simulated drive takes as long as the real one would.
internal static class DiskTests
{
    private const int Block = 1 << 20;         // the block test's unit and the benchmark's read
    private const int Small = 4096;            // a small read at a random place, for the access time
    private const int Places = 120;            // what the quick benchmark samples, and the access dots
    private const int Run = 4;                 // blocks timed at each quick place, after one that seeks
    private const int QuickBlocks = 10_000;    // what the quick block test samples
    private const int Parts = 500;             // points of a line over the whole drive

    public static void RunBenchmark(BlockSource src, BenchResult res, bool whole, CancellationToken token, ConcurrentQueue<string> log, TempSampler temp)
    {
        res.Whole = whole;
        var line = res.Line = new SpeedLine(whole ? Parts : Places);
        var rnd = new Random();
        long blocks = (src.Length + Block - 1) / Block;
        long steps = whole ? blocks : Places;
        for (long i = 0; i < steps; i++)
        {
            double place;
            if (whole)
            {
                long off = i * Block;
                int bytes = (int)Math.Min(Block, src.Length - off);
                int err = Read(src, res, off, bytes, token, log, out double ms);
                if (err < 0) return;
                place = (double)off / src.Length;
                line.Add(place, bytes, ms, err == 0);
            }
            else
            {
                // The first block at a place carries the seek to it; the rate is taken from the rest.
                place = (i + 0.5) / Places;
                long first = Math.Max(0, Math.Min((long)(place * blocks), blocks - 1 - Run));
                for (long b = first; b <= first + Run && b < blocks; b++)
                {
                    long off = b * Block;
                    int bytes = (int)Math.Min(Block, src.Length - off);
                    int err = Read(src, res, off, bytes, token, log, out double ms);
                    if (err < 0) return;
                    if (b > first || first + 1 == blocks) line.Add(place, bytes, ms, err == 0);
                }
            }

            // One small read at a random place after every 120th of the work.
            if ((i + 1) * Places / steps != i * Places / steps)
            {
                long off = (long)(rnd.NextDouble() * (src.Length / Small)) * Small;
                int err = Read(src, res, off, Small, token, log, out double ms);
                if (err < 0) return;
                res.AddAccess((double)off / src.Length, err == 0 ? ms : double.NaN);
            }
            res.Progress = (i + 1.0) / steps;
            temp.Tick(res.Seconds, place);
        }
        res.Completed = true;
    }

    // One read of the benchmark, counted in its time and errors; -1 when the test ends here.
    private static int Read(BlockSource src, BenchResult res, long off, int bytes, CancellationToken token, ConcurrentQueue<string> log, out double ms)
    {
        int err = src.Read(off, bytes, out ms);
        if (token.IsCancellationRequested) return -1;
        res.Seconds += ms / 1000;
        if ((res.Aborted = Gone(err)).Length > 0) return -1;
        if (err != 0)
        {
            res.Errors++;
            log.Enqueue($"Benchmark read error at {Where(src, off)}: error {err}.");
        }
        return err;
    }

    public static void RunScan(BlockSource src, ScanResult res, bool quick, CancellationToken token, ConcurrentQueue<string> log, Action betweenBlocks, TempSampler temp)
    {
        long blocks = (src.Length + Block - 1) / Block;
        long total = quick ? Math.Min(blocks, QuickBlocks) : blocks;
        res.Quick = quick;
        res.BlockSize = Block;
        res.Line = new SpeedLine((int)Math.Min(Parts, Math.Max(1, total)));
        res.Cells = new byte[total];
        res.BlocksTotal = total;
        for (long i = 0; i < total; i++)
        {
            if (i > 0) betweenBlocks();
            if (token.IsCancellationRequested) return;

            long off = (quick ? i * blocks / total : i) * Block;          // a quick test's samples are evenly spread
            int bytes = (int)Math.Min(Block, src.Length - off);
            int err = src.Read(off, bytes, out double ms);
            if (token.IsCancellationRequested) return;
            res.Seconds += ms / 1000;
            if ((res.Aborted = Gone(err)).Length > 0) return;

            double place = (double)off / src.Length;
            if (err != 0)
            {
                res.Errors++;
                res.Cells[i] = 6;
                res.AddBad($"{Where(src, off)} - error {err}");
                log.Enqueue($"Unreadable block at {Where(src, off)}: error {err}.");
            }
            else
            {
                var band = ScanResult.BandOf(ms);
                res.Buckets[(int)band]++;
                res.Cells[i] = (byte)(band + 1);
                if (ms >= ScanResult.Limits[1])
                {
                    res.AddSlow(new SlowBlock { Offset = off, Bytes = bytes });
                    log.Enqueue($"Slow block at {Where(src, off)}: {ms:N0} ms.");
                }
                if (ms > 0)
                {
                    double mbps = bytes / 1e3 / ms;
                    res.CurrentMbps = res.CurrentMbps > 0 ? res.CurrentMbps * 0.8 + mbps * 0.2 : mbps;
                }
            }
            res.Line.Add(place, bytes, ms, err == 0);
            res.Position = (double)(off + bytes) / src.Length;
            res.BlocksDone = i + 1;
            temp.Tick(res.Seconds, place);
        }
        res.Completed = true;
    }

    // A drive that went away or stopped answering ends the test; reading on only piles up errors.
    private static string Gone(int err) => err is 21 or 55 or 1167 ? $"the drive stopped answering (error {err})" : "";

    private static string Where(BlockSource src, long off) => $"LBA {off / src.SectorSize:N0} ({Fmt.Size(off)})";
}

internal enum Band { Fast, Normal, Slow, Slower, VerySlow }

// A block that took Limits[1] ms or more, for the refresh.
internal sealed class SlowBlock
{
    public long Offset;
    public int Bytes;
}

// The read speed over the surface in a fixed number of stretches, so a whole drive draws as a few
// hundred points and not one per block. A stretch where every read failed is NaN.
internal sealed class SpeedLine
{
    private readonly double[] _bytes, _ms;
    private readonly bool[] _read;

    public SpeedLine(int parts)
    {
        _bytes = new double[parts];
        _ms = new double[parts];
        _read = new bool[parts];
    }

    public void Add(double place, int bytes, double ms, bool ok)
    {
        int i = Math.Min(_read.Length - 1, (int)(place * _read.Length));
        lock (_read)
        {
            _read[i] = true;
            if (ok) { _bytes[i] += bytes; _ms[i] += ms; }
        }
    }

    public PointF[] Points()
    {
        lock (_read)
        {
            var pts = new List<PointF>();
            for (int i = 0; i < _read.Length; i++)
                if (_read[i])
                    pts.Add(new PointF((i + 0.5f) / _read.Length, _bytes[i] > 0 ? (float)(_bytes[i] / 1e3 / Math.Max(_ms[i], 1e-6)) : float.NaN));
            return pts.ToArray();
        }
    }
}
