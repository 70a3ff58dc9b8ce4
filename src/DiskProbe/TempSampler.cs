using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DiskProbe;

// The drive's temperature over a test, at the place the test had reached.
internal sealed class TempLog
{
    private readonly List<PointF> _points = new();

    public int? Last { get; private set; }
    public int? Max { get; private set; }

    // "38 °C" or "38-44 °C"; "" when the drive never told.
    public string Range
    {
        get
        {
            lock (_points)
            {
                if (_points.Count == 0) return "";
                int min = (int)_points.Min(p => p.Y);
                return min == Max ? $"{min} °C" : $"{min}-{Max} °C";
            }
        }
    }

    public PointF[] Points() { lock (_points) return _points.ToArray(); }

    public void Add(double place, int celsius)
    {
        lock (_points)
        {
            _points.Add(new PointF((float)place, celsius));
            Last = celsius;
            if (Max == null || celsius > Max) Max = celsius;
        }
    }
}

// Asks the drive for its temperature every half minute of test time, between two reads.
internal sealed class TempSampler
{
    private const double Every = 30;
    private readonly DriveInfoEx _d;
    private readonly TempLog _log;
    private double _next;                  // test time of the next reading; the first is at the start

    public SmartData? Latest;              // the last SMART data read during the test

    public TempSampler(DriveInfoEx d, TempLog log) { _d = d; _log = log; }

    public void Tick(double seconds, double place)
    {
        if (seconds < _next) return;
        _next = seconds + Every;
        var smart = SmartReader.Read(_d);
        if (!smart.Available) return;
        Latest = smart;
        var a = smart.Find(194) ?? smart.Find(190);
        int? c = smart.Nvme != null ? smart.Nvme.TemperatureC : a != null ? (int)(a.Raw & 0xFF) : null;
        if (c == null) return;
        // A simulated drive warms under load as a real one does, a quarter of an hour to settle.
        if (_d.Demo != null) c += (int)Math.Round(_d.Demo.Heat * (1 - Math.Exp(-seconds / 900)));
        _log.Add(place, c.Value);
    }
}
