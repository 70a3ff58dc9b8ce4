using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace DiskProbe;

// Finds the USB vendor and product id of the adapter a disk sits behind: the disk sits under a
// node whose id carries VID_ and PID_, up to three hops up the device tree.
internal static class UsbId
{
    public const int JMicron = 0x152D, ASMedia = 0x174C, Realtek = 0x0BDA, Prolific = 0x067B;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);
    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, StringBuilder buffer, int length, uint flags);

    public static string VendorName(int vid) => vid switch
    {
        JMicron => "JMicron", ASMedia => "ASMedia", Realtek => "Realtek", 0x13FD => "Initio",
        0x04FC => "Sunplus", 0x04B4 => "Cypress", Prolific => "Prolific", 0x05E3 => "Genesys Logic",
        0x1F75 => "Innostor", 0x2109 => "VIA Labs",
        // Drive makers, for the USB codes that identify the drive rather than the bridge.
        0x0BC2 => "Seagate", 0x1058 => "Western Digital", 0x0480 => "Toshiba", 0x04E8 => "Samsung",
        0x0781 => "SanDisk",
        _ => "unknown vendor",
    };

    public static void Fill(DriveInfoEx d)
    {
        // Skips disks already looked up, including failed ones at -1, and entries with no disk
        // number such as files.
        if (d.UsbVid != 0 || d.Number < 0) return;
        d.UsbVid = -1;                                    // tried, not found; do not retry next scan
        try
        {
            string pnp = "";
            // If several objects match, the last one wins.
            using (var s = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_DiskDrive WHERE Index = " + d.Number))
                foreach (ManagementObject o in s.Get()) pnp = o["PNPDeviceID"] as string ?? "";
            if (pnp.Length == 0 || CM_Locate_DevNodeW(out var inst, pnp, 0) != 0) return;

            // At most three parents are checked. Any failed call stops the search and leaves
            // UsbVid at -1.
            for (int hops = 0; hops < 3; hops++)
            {
                if (CM_Get_Parent(out inst, inst, 0) != 0) return;
                var id = new StringBuilder(512);
                if (CM_Get_Device_IDW(inst, id, id.Capacity, 0) != 0) return;
                string s = id.ToString().ToUpperInvariant();
                int v = s.IndexOf("VID_", StringComparison.Ordinal), pr = s.IndexOf("PID_", StringComparison.Ordinal);
                if (s.StartsWith(@"USB\", StringComparison.Ordinal) && v >= 0 && pr >= 0)
                {
                    // Reads the four characters after each tag. Too short an id throws, the catch
                    // handles it, and UsbVid stays -1.
                    if (int.TryParse(s.Substring(v + 4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int vid)
                        && int.TryParse(s.Substring(pr + 4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int pid))
                    { d.UsbVid = vid; d.UsbPid = pid; }
                    // The first USB node carrying both tags ends the search even when its digits
                    // do not parse.
                    return;
                }
            }
        }
        catch { /* no identity on offer */ }
    }
}
