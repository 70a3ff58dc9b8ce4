using System.Collections.Generic;
using System.Linq;

namespace DiskProbe
{
    // One SMART value: what the drive reports, whether it is fine, and a short note
    // explaining an alarm.
    internal sealed class SmartAttr
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Current { get; set; } = -1;
        public int Worst { get; set; } = -1;
        public int Threshold { get; set; } = -1;
        public ulong Raw { get; set; }
        public uint Raw32 { get { return (uint)(Raw & 0xFFFFFFFF); } }
        public string RawText { get; set; } = "";
        public bool Prefail { get; set; }
        public Level Level { get; set; }
        public string Note { get; set; } = "";
    }

    internal sealed class NvmeHealth
    {
        public int CriticalWarning;
        public int TemperatureC;
        public int AvailableSpare, SpareThreshold, PercentUsed;
        public double DataUnitsRead, DataUnitsWritten, HostReads, HostWrites, BusyMinutes;
        public double PowerCycles, PowerOnHours, UnsafeShutdowns, MediaErrors, ErrorLogEntries;
        public uint WarningTempMinutes, CriticalTempMinutes;
    }

    internal sealed class SmartData
    {
        public bool Available { get; set; }
        public string Error { get; set; } = "";
        public string Source { get; set; } = "";

        // Null = the drive doesn't say / we were not told.
        public bool? DriveSaysFailing { get; set; }

        public List<SmartAttr> Attributes { get; } = new List<SmartAttr>();
        public NvmeHealth Nvme { get; set; }         // set only for an NVMe drive

        // What was asked for and what the drive said back.
        public List<string> Trace { get; } = new List<string>();

        public SmartAttr Find(int id) => Attributes.FirstOrDefault(a => a.Id == id);
    }
}
