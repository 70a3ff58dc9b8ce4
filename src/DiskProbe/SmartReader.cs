using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DiskProbe
{
    // Reads a drive's SMART data: the attributes of an ATA drive, or the health log of an NVMe drive.
    internal static class SmartReader
    {
        public static SmartData Read(DriveInfoEx d)
        {
            if (d.Demo != null) return d.Demo.Smart();
            if (d.IsFile) return new SmartData { Error = "A file has no SMART data." };

            var data = new SmartData();
            string bridge = "";
            try
            {
                if (d.BusType == 7)
                {
                    UsbId.Fill(d);
                    bridge = d.UsbVid > 0 ? $"{UsbId.VendorName(d.UsbVid)} USB bridge {d.UsbVid:X4}:{d.UsbPid:X4}" : "unidentified USB bridge";
                    data.Trace.Add(d.UsbVid > 0
                        ? $"USB bridge: {UsbId.VendorName(d.UsbVid)}, VID {d.UsbVid:X4}, PID {d.UsbPid:X4}."
                        : "USB bridge: not identified.");
                }

                // Commands to the drive need write access too, which Windows gives administrators only.
                using var h = Native.Open(d.Path, Native.GENERIC_READ | Native.GENERIC_WRITE, 0);
                if (h.IsInvalid)
                {
                    int e = Marshal.GetLastWin32Error();
                    data.Trace.Add($"Open {d.Path}: {ErrorText(e)}.");
                    data.Error = e == 5
                        ? "Reading SMART needs administrator rights - start DiskProbe as administrator."
                        : $"The drive could not be opened: {ErrorText(e)}.";
                    if (bridge.Length > 0) data.Error += $" It sits behind a {bridge}.";
                }
                else if (d.BusType == 17) ReadNvme(h, data);
                else
                {
                    FillRpm(d, ReadPage(h, bridge.Length > 0, 0, "IDENTIFY DEVICE", data, out _, 0xEC));
                    ReadAta(h, data, bridge);
                }
            }
            catch (Exception ex)
            {
                // One drive that cannot be read must not take the window down.
                data.Available = false;
                data.Error = "SMART could not be read: " + ex.Message;
            }
            return data;
        }

        // An ATA drive: the attribute and threshold pages and the drive's own verdict. Through the
        // disk driver's SMART requests, or behind a USB bridge, wrapped in SCSI ATA PASS-THROUGH.
        private static void ReadAta(SafeFileHandle h, SmartData data, string bridge)
        {
            bool sat = bridge.Length > 0;
            byte[] values = ReadPage(h, sat, 0xD0, "SMART READ DATA", data, out string why);
            if (values == null)
            {
                data.Error = $"The drive did not return its SMART data: {why}."
                    + (sat ? $" The {bridge} may not pass ATA commands on." : "");
                return;
            }
            byte[] thresholds = ReadPage(h, sat, 0xD1, "SMART READ THRESHOLDS", data, out _);
            data.Attributes.AddRange(ParseAttributes(values, thresholds));
            if (data.Attributes.Count == 0)
            {
                data.Error = "The drive returned a SMART page without attributes."
                    + (sat ? $" The {bridge} may not pass ATA commands on." : "");
                return;
            }
            data.DriveSaysFailing = ReadStatus(h, sat, data);
            data.Available = true;
            data.Source = sat ? $"SCSI ATA pass-through ({bridge})" : "ATA SMART IOCTL";
        }

        // Word 217 of IDENTIFY DEVICE: 1 for a drive that does not spin, 0401h-FFFEh its rpm; other values say nothing.
        internal static void FillRpm(DriveInfoEx d, byte[] identify)
        {
            int rpm = identify == null ? 0 : BitConverter.ToUInt16(identify, 2 * 217);
            if (rpm == 1 || rpm is >= 0x401 and <= 0xFFFE) d.Rpm = rpm;
        }

        // One 512-byte page of a SMART command (B0h), or of another ATA command, or null with the reason in why.
        private static byte[] ReadPage(SafeFileHandle h, bool sat, byte feature, string what, SmartData data, out string why, byte command = 0xB0)
        {
            // The page follows SENDCMDOUTPARAMS' size and DRIVERSTATUS, or the pass-through header and its sense bytes.
            int at = sat ? SptSize + SenseSize : 16;
            byte[] r = sat
                ? Native.Ioctl(h, Native.IOCTL_SCSI_PASS_THROUGH, at + 512, Spt(feature, true, command))
                : Native.Ioctl(h, Native.SMART_RCV_DRIVE_DATA, at + 512, SendCmd(feature, command));
            why = r == null ? ErrorText(Marshal.GetLastWin32Error())
                : sat && r.Length > 2 && r[2] != 0 ? $"SCSI status {r[2]:X2}h, {SenseText(Slice(r, SptSize, SenseSize))}"
                : !sat && r.Length > 5 && r[4] != 0 ? $"driver error {r[4]}, ATA error {r[5]:X2}h"
                : r.Length < at + 512 ? $"only {r.Length} bytes came back"
                : "";
            data.Trace.Add($"{what} ({(sat ? "ATA PASS-THROUGH(16)" : "SMART_RCV_DRIVE_DATA")}): {(why.Length > 0 ? why : "512 bytes")}.");
            return why.Length > 0 ? null : Slice(r, at, 512);
        }

        // SMART RETURN STATUS: true when the drive predicts its own failure, null when it does not say.
        private static bool? ReadStatus(SafeFileHandle h, bool sat, SmartData data)
        {
            // The registers come back in the sense data, or as IDEREGS where SENDCMDOUTPARAMS keeps its data.
            byte[] r = sat
                ? Native.Ioctl(h, Native.IOCTL_SCSI_PASS_THROUGH, SptSize + SenseSize, Spt(0xDA, false))
                : Native.Ioctl(h, Native.SMART_SEND_DRIVE_COMMAND, 16 + 8, SendCmd(0xDA));
            bool? failing = null;
            string answer;
            if (r == null) answer = ErrorText(Marshal.GetLastWin32Error());
            else if (sat)
            {
                var sense = Slice(r, SptSize, SenseSize);
                failing = SatStatus(sense);
                answer = $"SCSI status {Slice(r, 2, 1)[0]:X2}h, {SenseText(sense)}";
            }
            else if (r.Length > 5 && r[4] != 0) answer = $"driver error {r[4]}, ATA error {r[5]:X2}h";
            else
            {
                failing = r.Length >= 16 + 5 ? AtaStatus(r[16 + 3], r[16 + 4]) : null;
                answer = "no status in the answer";
            }
            if (failing != null) answer = failing == true ? "threshold exceeded - the drive predicts its failure" : "passed";
            data.Trace.Add($"SMART RETURN STATUS ({(sat ? "ATA PASS-THROUGH(16)" : "SMART_SEND_DRIVE_COMMAND")}): {answer}.");
            return failing;
        }

        // SENDCMDINPARAMS without its one data byte: buffer size, IDEREGS of a SMART command (or another), drive 0.
        private static byte[] SendCmd(byte feature, byte command = 0xB0)
        {
            var b = new byte[32];
            BitConverter.GetBytes(512).CopyTo(b, 0);
            b[4] = feature; b[5] = 1; b[6] = 1; b[7] = 0x4F; b[8] = 0xC2; b[9] = 0xA0; b[10] = command;
            return b;
        }

        // SCSI_PASS_THROUGH with its sense bytes and then the data behind it. DataBufferOffset is a
        // ULONG_PTR, so what follows it moves with the pointer size: a 44-byte header in a 32-bit
        // process, 56 bytes in a 64-bit one.
        private static readonly int SptSize = IntPtr.Size == 8 ? 56 : 44;
        private const int SenseSize = 32;

        private static byte[] Spt(byte feature, bool dataIn, byte command = 0xB0)
        {
            int ptr = IntPtr.Size == 8 ? 24 : 20;
            var b = new byte[SptSize + SenseSize + (dataIn ? 512 : 0)];
            BitConverter.GetBytes((ushort)SptSize).CopyTo(b, 0);
            b[6] = 16;                                              // CdbLength
            b[7] = SenseSize;
            b[8] = (byte)(dataIn ? 1 : 2);                          // SCSI_IOCTL_DATA_IN, or no data
            BitConverter.GetBytes(dataIn ? 512 : 0).CopyTo(b, 12);  // DataTransferLength
            BitConverter.GetBytes(10).CopyTo(b, 16);                // TimeOutValue, seconds
            BitConverter.GetBytes(SptSize + SenseSize).CopyTo(b, ptr);
            BitConverter.GetBytes(SptSize).CopyTo(b, ptr + IntPtr.Size);

            // ATA PASS-THROUGH(16): PIO data-in of one 512-byte block, or non-data with CK_COND set
            // so the bridge hands back the registers that carry the status.
            int c = ptr + IntPtr.Size + 4;
            b[c] = 0x85;
            b[c + 1] = (byte)(dataIn ? 4 << 1 : 3 << 1);
            b[c + 2] = (byte)(dataIn ? 0x0E : 0x20);
            b[c + 4] = feature; b[c + 6] = 1; b[c + 8] = 1; b[c + 10] = 0x4F; b[c + 12] = 0xC2; b[c + 13] = 0xA0; b[c + 14] = command;
            return b;
        }

        // An NVMe drive: the SMART / health information log (page 02h), asked for with a storage
        // property query. STORAGE_PROPERTY_QUERY ends in STORAGE_PROTOCOL_SPECIFIC_DATA (40 bytes)
        // from byte 8, and the page follows that.
        private static void ReadNvme(SafeFileHandle h, SmartData data)
        {
            var q = new byte[8 + 40 + 512];
            BitConverter.GetBytes(Native.StorageDeviceProtocolSpecificProperty).CopyTo(q, 0);
            BitConverter.GetBytes(3).CopyTo(q, 8);     // ProtocolTypeNvme
            BitConverter.GetBytes(2).CopyTo(q, 12);    // NVMeDataTypeLogPage
            BitConverter.GetBytes(2).CopyTo(q, 16);    // the log page
            BitConverter.GetBytes(40).CopyTo(q, 24);   // ProtocolDataOffset, from the start of that structure
            BitConverter.GetBytes(512).CopyTo(q, 28);  // ProtocolDataLength
            byte[] r = Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, q.Length, q);
            string why = r == null ? ErrorText(Marshal.GetLastWin32Error()) : "";
            var n = r == null ? null : ParseHealthLog(r);
            if (r != null && n == null) why = $"no log page in the {r.Length} bytes that came back";
            data.Trace.Add("NVMe health log (page 02h, IOCTL_STORAGE_QUERY_PROPERTY): "
                + (n == null ? why : $"512 bytes, critical warning {n.CriticalWarning:X2}h, {n.TemperatureC} °C") + ".");
            if (n == null)
            {
                data.Error = $"The drive did not return its NVMe health log: {why}.";
                return;
            }
            data.Nvme = n;
            data.Available = true;
            data.Source = "NVMe health log";
            FillNvmeRows(data);
        }

        // The answer is STORAGE_PROTOCOL_DATA_DESCRIPTOR: version and size, then the protocol data
        // whose ProtocolDataOffset counts from its own start, byte 8.
        internal static NvmeHealth ParseHealthLog(byte[] r)
        {
            if (r.Length < 48) return null;
            int p = 8 + BitConverter.ToInt32(r, 24);
            if (p < 48 || p + 512 > r.Length) return null;

            // The counters are 128-bit little-endian numbers.
            double U128(int at) => BitConverter.ToUInt64(r, p + at) + BitConverter.ToUInt64(r, p + at + 8) * 18446744073709551616.0;
            return new NvmeHealth
            {
                CriticalWarning = r[p],
                TemperatureC = BitConverter.ToUInt16(r, p + 1) - 273,      // reported in kelvin
                AvailableSpare = r[p + 3], SpareThreshold = r[p + 4], PercentUsed = r[p + 5],
                DataUnitsRead = U128(32), DataUnitsWritten = U128(48), HostReads = U128(64), HostWrites = U128(80),
                BusyMinutes = U128(96), PowerCycles = U128(112), PowerOnHours = U128(128), UnsafeShutdowns = U128(144),
                MediaErrors = U128(160), ErrorLogEntries = U128(176),
                WarningTempMinutes = BitConverter.ToUInt32(r, p + 192), CriticalTempMinutes = BitConverter.ToUInt32(r, p + 196),
            };
        }

        // The SMART READ DATA page holds 30 entries of 12 bytes from byte 2: id, two flag bytes (bit 0
        // = pre-failure), current, worst, a 48-bit raw value, one reserved byte. The threshold page has
        // the same grid with the threshold after the id; the two are paired by id, not by place.
        internal static List<SmartAttr> ParseAttributes(byte[] values, byte[] thresholds)
        {
            var list = new List<SmartAttr>();
            for (int i = 2; i < 362; i += 12)
            {
                int id = values[i];
                if (id == 0) continue;
                ulong raw = 0;
                for (int k = 10; k >= 5; k--) raw = raw << 8 | values[i + k];
                int threshold = -1;
                for (int j = 2; thresholds != null && j < 362; j += 12)
                    if (thresholds[j] == id) { threshold = thresholds[j + 1]; break; }
                list.Add(new SmartAttr
                {
                    Id = id, Name = AttributeNames.Get(id), Current = values[i + 3], Worst = values[i + 4],
                    Threshold = threshold, Raw = raw, Prefail = (values[i + 1] & 1) != 0,
                    RawText = RawText(id, raw),
                });
            }
            return list;
        }

        // A raw value as people read it: the temperatures in degrees, the power-on hours (the low 32 bits) as a time.
        internal static string RawText(int id, ulong raw) =>
            id is 190 or 194 ? $"{raw & 0xFF} °C" : id == 9 ? Fmt.Hours((long)(raw & 0xFFFFFFFF)) : raw.ToString("N0");

        // SMART RETURN STATUS answers in the LBA mid and high registers: 4Fh C2h when all is well,
        // F4h 2Ch when an attribute has crossed its threshold.
        internal static bool? AtaStatus(byte mid, byte high) =>
            mid == 0xF4 && high == 0x2C ? true : mid == 0x4F && high == 0xC2 ? false : (bool?)null;

        // A bridge returns those registers in the sense data: in descriptor format in the ATA Status
        // Return descriptor (09h), in fixed format in the command-specific bytes (ASC/ASCQ 00h/1Dh).
        internal static bool? SatStatus(byte[] s)
        {
            if ((s[0] & 0x7F) == 0x72)
                for (int i = 8; i + 14 <= s.Length && i < 8 + s[7]; i += 2 + s[i + 1])
                    if (s[i] == 0x09) return AtaStatus(s[i + 9], s[i + 11]);
            if ((s[0] & 0x7F) == 0x70 && s[12] == 0 && s[13] == 0x1D) return AtaStatus(s[10], s[11]);
            return null;
        }

        // Sense key / ASC / ASCQ, wherever the format keeps them.
        private static string SenseText(byte[] s) => (s[0] & 0x7F) >= 0x72
            ? $"sense {s[1] & 0xF:X}/{s[2]:X2}/{s[3]:X2}"
            : $"sense {s[2] & 0xF:X}/{s[12]:X2}/{s[13]:X2}";

        private static string ErrorText(int code) => $"error {code} ({new Win32Exception(code).Message.TrimEnd('.', ' ')})";

        // A piece of an answer, zero-filled where the answer was shorter.
        private static byte[] Slice(byte[] r, int offset, int length)
        {
            var b = new byte[length];
            if (r.Length > offset) Array.Copy(r, offset, b, 0, Math.Min(length, r.Length - offset));
            return b;
        }

        // One row per field of the NVMe health log, under the names the evaluation marks.
        public static void FillNvmeRows(SmartData data)
        {
            var n = data.Nvme;
            if (n == null) return;
            void Row(string name, double raw, string text) =>
                data.Attributes.Add(new SmartAttr { Id = 0, Name = name, Raw = raw < 0 ? 0 : (ulong)raw, RawText = text });
            string Units(double v) => Fmt.Size((long)Math.Min(v * 512000, long.MaxValue));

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
