/*
 * Describes one physical drive or image file and finds the drives Windows exposes.
 * DriveEnumerator.List first maps volume letters to disk numbers, then opens \\.\PhysicalDrive0 to
 * 63 in turn. Each drive that opens gets a storage descriptor, alignment, seek penalty, TRIM and
 * geometry query. Drives reporting a size are kept. FromFile wraps a file instead. DriveInfoEx
 * derives its kind, bus name and display text from the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DiskProbe;

internal sealed class DriveInfoEx
{
    /// <summary>
    /// Stays -1 for files; demo drives use 0 to 2.
    /// </summary>
    public int Number { get; set; } = -1;
    public string Path { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Firmware { get; set; } = "";
    public int BusType { get; set; }
    public long Size { get; set; }
    public int LogicalSector { get; set; } = 512;
    public int PhysicalSector { get; set; } = 512;
    /// <summary>
    /// Null means the drive gave no answer, which Kind treats differently from false.
    /// </summary>
    public bool? SeekPenalty { get; set; }
    public bool? Trim { get; set; }
    public bool Removable { get; set; }
    public string Letters { get; set; } = "";          // assigned drive letters, if any
    public int Rpm { get; set; }                        // 0 = unknown, 1 = non-rotating, >1 = spindle
    // Identifies the drive by path, model, serial and size.
    private string? _key;
    /// <summary>
    /// Computed on first use and cached, so later changes to Path, Model, Serial or Size do not
    /// change it.
    /// </summary>
    public string Key => _key ??= $"{Path}|{Model}|{Serial}|{Size}";
    public int UsbVid { get; set; }                   // resolved on demand for USB disks
    public int UsbPid { get; set; }

    // Best guess from bus, spindle speed and seek penalty.
    public DriveKind Kind
    {
        get
        {
            // The checks run in priority order. NVMe bus beats everything, then an explicit Rpm,
            // then the SD/MMC bus. For example, a removable USB disk without seek penalty comes
            // out as Flash, while a non-removable USB disk with seek penalty comes out as Hdd.
            if (BusType == 17) return DriveKind.Nvme;
            if (Rpm == 1) return DriveKind.Ssd;
            if (Rpm > 1) return DriveKind.Hdd;
            if (BusType is 12 or 13) return DriveKind.Flash;       // SD / MMC, whatever else the drive says
            if (SeekPenalty == false) return Removable ? DriveKind.Flash : DriveKind.Ssd;
            if (BusType == 7 && Removable) return DriveKind.Flash; // USB thumb drives
            if (SeekPenalty == true) return DriveKind.Hdd;
            return DriveKind.Unknown;
        }
    }

    public string KindName => Kind switch { DriveKind.Hdd => Rpm > 1 ? $"HDD {Rpm} rpm" : "HDD", DriveKind.Ssd => "SSD", DriveKind.Nvme => "NVMe SSD", DriveKind.Flash => "Flash", _ => "Drive" };

    public string BusName => BusType switch
    {
        1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "IEEE 1394", 6 => "Fibre Channel",
        7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD",
        13 => "MMC", 14 or 15 => "Virtual", 16 => "Storage Spaces", 17 => "NVMe", 18 => "SCM", 19 => "UFS",
        _ => "unknown bus",
    };

    public bool IsFile { get; set; }
    public DemoProfile? Demo { get; set; }

    public override string ToString()
    {
        string m = Model.Length > 0 ? Model : "unknown model";
        if (IsFile) return $"File - {m} ({Fmt.Size(Size)})";
        // A demo HDD reads like "Disk 2 - DEMO HDD 500GB (size, HDD 7200 rpm, SATA, E:)".
        string s = $"Disk {Number} - {m} ({Fmt.Size(Size)}, {KindName}, {BusName}";
        if (Letters.Length > 0) s += ", " + Letters;
        return s + ")";
    }
}

internal static class DriveEnumerator
{
    // Every physical drive the OS will let us see, with what it can tell us about each one.
    public static List<DriveInfoEx> List(Action<string>? log = null)
    {
        // Letters are collected once and looked up by drive number for every drive.
        var letters = LettersByDisk();
        var result = new List<DriveInfoEx>();
        // A number that fails to open is skipped, so the list can have gaps in Number.
        for (int n = 0; n < 64; n++)
        {
            string path = $@"\\.\PhysicalDrive{n}";
            using var h = Native.Open(path, 0, 0);
            if (h.IsInvalid) continue;
            try
            {
                var d = new DriveInfoEx { Number = n, Path = path };
                ReadDescriptor(h, d);
                ReadGeometry(h, d);
                if (letters.TryGetValue(n, out var l)) d.Letters = l;
                // A drive whose geometry query gave no size is left out.
                if (d.Size > 0) result.Add(d);
            }
            catch (Exception ex)
            {
                // One unreadable drive must never take the list down.
                log?.Invoke($"{path}: {ex.Message}");        // one unreadable drive must never take the list down
            }
        }
        return result;
    }

    /// <summary>
    /// The size is rounded down to whole 4096-byte blocks, with both sector sizes 4096 and Number
    /// left at -1.
    /// </summary>
    public static DriveInfoEx FromFile(string file)
    {
        var fi = new FileInfo(file);
        return new DriveInfoEx
        {
            Path = fi.FullName, Model = fi.Name, Size = fi.Length / 4096 * 4096,
            IsFile = true, LogicalSector = 4096, PhysicalSector = 4096,
        };
    }

    private static byte[] Query(uint propertyId)
    {
        // The property id goes in the first four bytes, and the query type at offset 4 stays zero.
        var buf = new byte[12];                       // STORAGE_PROPERTY_QUERY, PropertyStandardQuery = 0
        BitConverter.GetBytes(propertyId).CopyTo(buf, 0);
        return buf;
    }

    private static void ReadDescriptor(SafeFileHandle h, DriveInfoEx d)
    {
        var r = Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, 1024, Query(0));
        // Byte 10 is the removable flag. The ints at 12, 16, 20 and 24 are offsets of vendor,
        // product, firmware and serial strings within the same buffer, and 28 is the bus type. The
        // vendor is prepended only when the product does not already start with it.
        if (r is { Length: >= 36 })
        {
            d.Removable = r[10] != 0;
            string v = Ascii(r, BitConverter.ToInt32(r, 12)), p = Ascii(r, BitConverter.ToInt32(r, 16));
            d.Firmware = Ascii(r, BitConverter.ToInt32(r, 20));
            d.Serial = TidySerial(Ascii(r, BitConverter.ToInt32(r, 24)));
            d.BusType = BitConverter.ToInt32(r, 28);
            d.Model = (v.Length > 0 && !p.StartsWith(v, StringComparison.OrdinalIgnoreCase) ? v + " " + p : p).Trim();
        }

        r = Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, 28, Query(Native.StorageAccessAlignmentProperty));
        if (r is { Length: >= 24 })
        {
            // Values under 512 are ignored, keeping the 512 defaults.
            int logical = BitConverter.ToInt32(r, 16), physical = BitConverter.ToInt32(r, 20);
            if (logical >= 512) d.LogicalSector = logical;
            if (physical >= 512) d.PhysicalSector = physical;
        }

        r = Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, 12, Query(Native.StorageDeviceSeekPenaltyProperty));
        // Byte 8 of the reply carries the flag; a shorter reply leaves the property null.
        if (r is { Length: >= 9 }) d.SeekPenalty = r[8] != 0;

        r = Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, 12, Query(Native.StorageDeviceTrimProperty));
        if (r is { Length: >= 9 }) d.Trim = r[8] != 0;
    }

    private static void ReadGeometry(SafeFileHandle h, DriveInfoEx d)
    {
        // DISK_GEOMETRY_EX carries the length.
        var r = Native.Ioctl(h, Native.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, 256, null);
        // Size is the 64-bit value at 24 and bytes per sector the int at 20. That sector size
        // applies only while LogicalSector is still the default 512, so an alignment answer takes
        // precedence.
        if (r is null || r.Length < 32) return;
        d.Size = BitConverter.ToInt64(r, 24);
        int bps = BitConverter.ToInt32(r, 20);
        if (bps >= 512 && d.LogicalSector == 512) d.LogicalSector = bps;
    }

    private static string Ascii(byte[] b, int offset)
    {
        // Offset 0 means the string is absent; reading stops at the first NUL or the buffer end.
        if (offset <= 0 || offset >= b.Length) return "";
        int end = offset;
        while (end < b.Length && b[end] != 0) end++;
        return Encoding.ASCII.GetString(b, offset, end - offset).Trim();
    }

    // Some drivers report the serial as hex text with the bytes of each pair swapped.
    private static string TidySerial(string s)
    {
        s = s.Trim();
        // Only strings of at least 16 hex digits, with a length that is a multiple of 4, are
        // candidates.
        if (s.Length < 16 || s.Length % 4 != 0 || !s.All(Uri.IsHexDigit)) return s;

        // Worth doing only when the whole thing is printable once untangled; serials are stored
        // sixteen bits at a time with the bytes reversed. Anything else is left exactly as found.
        var bytes = new char[s.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            int c = int.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Any pair outside printable ASCII leaves the input unchanged. For example,
            // "3132333435363738" decodes to "12345678", and swapping each pair gives "21436587".
            if (c is < 32 or > 126) return s;
            bytes[i] = (char)c;
        }
        for (int i = 0; i + 1 < bytes.Length; i += 2) (bytes[i], bytes[i + 1]) = (bytes[i + 1], bytes[i]);
        return new string(bytes).Trim();
    }

    private static Dictionary<int, string> LettersByDisk()
    {
        var map = new Dictionary<int, string>();
        foreach (var drv in System.IO.DriveInfo.GetDrives())
        {
            // Only fixed and removable volumes are mapped.
            if (drv.DriveType is not (System.IO.DriveType.Fixed or System.IO.DriveType.Removable)) continue;
            char letter = char.ToUpperInvariant(drv.Name[0]);
            using var h = Native.Open($@"\\.\{letter}:", 0, 0);
            if (h.IsInvalid) continue;
            var r = Native.Ioctl(h, Native.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, 200, null);
            if (r == null || r.Length < 12) continue;
            int count = BitConverter.ToInt32(r, 0);
            // The extent count is at offset 0 and entries start at 8, 24 bytes each, with the disk
            // number first. The bound also stops at the buffer end. A disk with several volumes
            // collects letters like "C: D:".
            for (int i = 0; i < count && 8 + i * 24 + 4 <= r.Length; i++)
            {
                int disk = BitConverter.ToInt32(r, 8 + i * 24);
                map[disk] = map.TryGetValue(disk, out var k) ? $"{k} {letter}:" : $"{letter}:";
            }
        }
        return map;
    }
}
