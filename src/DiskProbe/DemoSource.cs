/*
 * Simulates three drives, NVMe, SATA SSD and a 7200 rpm SATA HDD, without touching any hardware.
 * DemoProfile.Drives builds a DriveInfoEx for each and hangs a DemoProfile on its Demo property. A
 * DemoSource built from one of those drives takes the profile and answers every Read with a
 * simulated duration and an error code. Timing comes from the profile's speed curve, access time
 * and slow and bad ranges, plus a seeded Random, so a fresh DemoSource replays the same sequence
 * of timings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DiskProbe;

// What a simulated drive is like. A mechanical drive slows towards the end of the surface, answers
// a single small read in about 14 ms and has a few marginal sectors. A SATA SSD is nearly flat
// and almost instant. An NVMe drive is the fastest and slows a little as you read.
internal sealed class DemoProfile
{
    /// <summary>
    /// Takes the read position as a fraction of Length, 0 to 1, and Read divides by the result, so
    /// it has to stay positive across that range.
    /// </summary>
    public Func<double, double> Speed { get; init; } = _ => 100;               // MB/s at fraction 0..1
    public DriveKind Kind { get; init; }
    public double AccessMs { get; init; }
    public double Heat { get; init; } = 6;
    /// <summary>
    /// Ranges are in the same 0..1 fraction units and Read tests them half-open, From inclusive and
    /// To exclusive.
    /// </summary>
    public (double From, double To)[] Bad { get; init; } = Array.Empty<(double, double)>();
    public (double From, double To)[] Slow { get; init; } = Array.Empty<(double, double)>();
    public Func<SmartData> Smart { get; init; } = () => new SmartData();

    /// <summary>
    /// Builds a new list on every call; each entry's Demo is what a DemoSource later runs on.
    /// </summary>
    public static List<DriveInfoEx> Drives() => new()
    {
        new DriveInfoEx
        {
            Number = 0, Path = "demo:0", Model = "DEMO NVMe 1TB", Serial = "DEMO-NV-0001", Firmware = "3B2QGXA7",
            BusType = 17, Size = 1000204886016, SeekPenalty = false, Trim = true, Letters = "C:",
            Demo = new DemoProfile
            {
                Kind = DriveKind.Nvme, Speed = p => 3350 - 250 * p, AccessMs = 0.04, Heat = 19, Smart = NvmeSmart,
            },
        },
        new DriveInfoEx
        {
            Number = 1, Path = "demo:1", Model = "DEMO SSD 500GB", Serial = "DEMO-SS-0002", Firmware = "MU03",
            BusType = 11, Size = 500107862016, SeekPenalty = false, Trim = true, Letters = "D:", Rpm = 1,
            Demo = new DemoProfile
            {
                Kind = DriveKind.Ssd, Speed = p => 505 - 30 * Math.Sin(p * 9), AccessMs = 0.12, Heat = 6, Smart = SsdSmart,
            },
        },
        new DriveInfoEx
        {
            // 7200 rpm, fastest at the start, about 14 ms to reach, a few marginal sectors.
            Number = 2, Path = "demo:2", Model = "DEMO HDD 500GB", Serial = "DEMO-HD-0003", Firmware = "CC45",
            BusType = 11, Size = 500107862016, SeekPenalty = true, Trim = false, Letters = "E:", Rpm = 7200,
            PhysicalSector = 4096,
            Demo = new DemoProfile
            {
                Kind = DriveKind.Hdd, Speed = p => 168 - 92 * Math.Pow(p, 1.4), AccessMs = 14.5,
                Bad = new[] { (0.6205, 0.6213), (0.6260, 0.6262) },
                Slow = new[] { (0.6120, 0.6330), (0.2810, 0.2816) },
                Smart = HddSmart,
            },
        },
    };

    /// <summary>
    /// Fills in the name and the displayed raw text from the id and raw value, so each table row
    /// only gives the numbers.
    /// </summary>
    private static SmartAttr A(int id, int cur, int worst, int thr, ulong raw, bool prefail = false) => new()
    {
        Id = id, Name = AttributeNames.Get(id), Current = cur, Worst = worst, Threshold = thr,
        Raw = raw, Prefail = prefail,
        RawText = SmartReader.RawText(id, raw),
    };

    private static SmartData HddSmart() => new()
    {
        Available = true, Source = "simulated", DriveSaysFailing = false,
        Attributes =
        {
            A(1,   108, 89,  6,  17_204_113, true),  A(3, 97, 96, 0, 0, true),  A(4, 96, 96, 20, 4812),
            A(5,    96, 96, 36,       184,   true),   A(7, 81, 60, 30, 141_556_203, true),
            A(9,    65, 65,  0,    31_234),           A(10, 100, 100, 97, 0, true),
            A(12,   96, 96, 20,     4655),            A(187, 77, 77, 0, 23),
            A(188, 100, 99,  0,        2),            A(190,  59, 48, 45, 41),
            A(193,  78, 78,  0,    44_870),           A(194,  41, 52, 0, 41),
            A(197, 100,100,  0,       24),            A(198, 100, 100, 0, 24),
            A(199, 200,200,  0,        0),
        },
    };

    private static SmartData SsdSmart() => new()
    {
        Available = true, Source = "simulated", DriveSaysFailing = false,
        Attributes =
        {
            A(1, 100,100,0,0,true), A(5,100,100,10,2,true), A(9,100,100,0,42_180), A(12,100,100,0,3911),
            A(171,100,100,0,0),A(172,100,100,0,0),A(173,9,9,0,2_730),A(174,100,100,0,148),
            A(180,0,0,0,1921,true),A(183,100,100,0,0),A(184,100,100,0,0),A(187,100,100,0,0),
            A(194,62,41,0,38),A(196,100,100,0,2),A(197,100,100,0,0),A(198,100,100,0,0),A(199,100,100,0,0),
            A(202,8,8,1,92),A(246,100,100,0,186_411_772_904),
        },
    };

    /// <summary>
    /// The NVMe drive has no attribute table; it sets the health fields and passes the data to
    /// SmartReader.FillNvmeRows before returning it.
    /// </summary>
    private static SmartData NvmeSmart()
    {
        var data = new SmartData
        {
            Available = true, Source = "simulated",
            Nvme = new NvmeHealth
            {
                TemperatureC = 36, AvailableSpare = 100, SpareThreshold = 10, PercentUsed = 3,
                DataUnitsRead = 41_208_113, DataUnitsWritten = 28_770_462, HostReads = 612_004_771, HostWrites = 498_113_205,
                BusyMinutes = 1_422, PowerCycles = 1204, PowerOnHours = 6318, UnsafeShutdowns = 37,
            },
        };
        SmartReader.FillNvmeRows(data);
        return data;
    }
}

// Serves reads like the drive it impersonates, but only reports the time they would take. It never
// sleeps over a block; it only yields briefly after every three simulated seconds.
internal sealed class DemoSource : BlockSource
{
    private readonly DemoProfile _profile;
    /// <summary>
    /// Simulated milliseconds added up since the last yield.
    /// </summary>
    private double _owed;
    /// <summary>
    /// The fixed seed makes every new DemoSource produce the same run of jitter, stalls and errors.
    /// </summary>
    private readonly Random _rnd = new(7);

    public DemoSource(DriveInfoEx d)
    {
        // The drive must carry a Demo profile, as the entries from DemoProfile.Drives do.
        _profile = d.Demo!;
        // Integer division drops any partial 4096-byte block at the end.
        Length = d.Size / 4096 * 4096;
        SectorSize = 512;
    }

    public override int Read(long offset, int bytes, out double milliseconds)
    {
        double pos = (double)offset / Length;
        // Scales throughput by a factor between 0.94 and 1.06.
        double jitter = 0.94 + _rnd.NextDouble() * 0.12;
        int err = 0;

        // Reads of 64 KiB or less count as single accesses costing AccessMs times 0.45 to 1.55, so
        // the HDD's 14.5 ms gives about 6.5 to 22.5 ms. These reads never meet the slow or bad
        // ranges.
        if (bytes <= 64 << 10)
            milliseconds = _profile.AccessMs * (0.45 + _rnd.NextDouble() * 1.1);
        else
        {
            // Bytes over 1e6 gives MB, dividing by MB/s gives seconds, and times 1000 gives ms.
            // For example, 1 MiB on the NVMe at position 0 with jitter 1 is 1.048576 / 3350 s,
            // about 0.31 ms, and on the HDD at 168 MB/s it is about 6.2 ms.
            milliseconds = bytes / 1e6 / (_profile.Speed(pos) * jitter) * 1000.0;
            if (_profile.Slow.Any(s => pos >= s.From && pos < s.To))
            {
                // Inside a slow range, 1.5% of reads stall for 1.1 to 3.5 s, 5.5% for 260 to 860
                // ms, 13% for 105 to 245 ms and 25% for 28 to 88 ms. The other 55% keep their
                // transfer time.
                double roll = _rnd.NextDouble();
                if (roll > .985) milliseconds = 1_100 + _rnd.NextDouble() * 2_400;
                else if (roll > .93) milliseconds = 260 + _rnd.NextDouble() * 600;
                else if (roll > .80) milliseconds = 105 + _rnd.NextDouble() * 140;
                else if (roll > .55) milliseconds = 28 + _rnd.NextDouble() * 60;
            }
            // One read in ten inside a bad range takes 2.8 to 4.3 s and returns a nonzero code.
            // The HDD's bad ranges lie inside a slow range, so this can replace a stall that was
            // just drawn.
            if (_profile.Bad.Any(s => pos >= s.From && pos < s.To) && _rnd.NextDouble() > .90)
            { milliseconds = 2_800 + _rnd.NextDouble() * 1_500; err = 0x17; }
        }

        _owed += milliseconds;
        // After each 3 simulated seconds the count resets and the thread sleeps 1 ms; any
        // overshoot past 3000 is discarded.
        if (_owed >= 3_000) { _owed = 0; Thread.Sleep(1); }
        return err;
    }
}
