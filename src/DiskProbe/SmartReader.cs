using System;

namespace DiskProbe
{
    // Reads a drive's SMART data: the attributes of an ATA drive, or the health log of an NVMe drive.
    internal static class SmartReader
    {
        public static SmartData Read(DriveInfoEx d)
        {
            if (d.Demo != null) return d.Demo.Smart();
            if (d.IsFile) return new SmartData { Error = "A file has no SMART data." };
            return new SmartData { Error = "SMART is not read from physical drives yet." };
        }

        // One row per field of the NVMe health log, under the names the evaluation marks.
        public static void FillNvmeRows(SmartData data)
        {
            var n = data.Nvme;
            if (n == null) return;
            void Row(string name, double raw, string text) =>
                data.Attributes.Add(new SmartAttr { Id = 0, Name = name, Raw = raw < 0 ? 0 : (ulong)raw, RawText = text });
            string Units(double v) => $"{v:N0} ({Fmt.Size((long)Math.Min(v * 512000, long.MaxValue))})";

            Row("Critical warning", n.CriticalWarning, "0x" + n.CriticalWarning.ToString("X2"));
            Row("Temperature", n.TemperatureC, n.TemperatureC + " °C");
            Row("Available spare", n.AvailableSpare, n.AvailableSpare + " %");
            Row("Available spare threshold", n.SpareThreshold, n.SpareThreshold + " %");
            Row("Percentage used", n.PercentUsed, n.PercentUsed + " %");
            Row("Data units read", n.DataUnitsRead, Units(n.DataUnitsRead));
            Row("Data units written", n.DataUnitsWritten, Units(n.DataUnitsWritten));
            Row("Host read commands", n.HostReads, n.HostReads.ToString("N0"));
            Row("Host write commands", n.HostWrites, n.HostWrites.ToString("N0"));
            Row("Controller busy time", n.BusyMinutes, n.BusyMinutes.ToString("N0") + " min");
            Row("Power cycles", n.PowerCycles, n.PowerCycles.ToString("N0"));
            Row("Power-on hours", n.PowerOnHours, Fmt.Hours((long)Math.Min(n.PowerOnHours, long.MaxValue)));
            Row("Unsafe shutdowns", n.UnsafeShutdowns, n.UnsafeShutdowns.ToString("N0"));
            Row("Media and data integrity errors", n.MediaErrors, n.MediaErrors.ToString("N0"));
            Row("Error log entries", n.ErrorLogEntries, n.ErrorLogEntries.ToString("N0"));
            Row("Warning temperature time", n.WarningTempMinutes, n.WarningTempMinutes.ToString("N0") + " min");
            Row("Critical temperature time", n.CriticalTempMinutes, n.CriticalTempMinutes.ToString("N0") + " min");
        }
    }
}
