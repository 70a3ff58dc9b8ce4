using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace DiskProbe
{
    // The few kernel32 calls that reach a drive: open it, and send it a device I/O control request.
    internal static class Native
    {
        public const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0,
            IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
        public const uint StorageAccessAlignmentProperty = 6, StorageDeviceSeekPenaltyProperty = 7, StorageDeviceTrimProperty = 8;

        // What SmartReader sends: the SMART requests of the disk driver, a SCSI command for a USB
        // bridge, and the protocol query that fetches an NVMe log page.
        public const uint SMART_SEND_DRIVE_COMMAND = 0x0007C084, SMART_RCV_DRIVE_DATA = 0x0007C088,
            IOCTL_SCSI_PASS_THROUGH = 0x0004D004;
        public const uint StorageDeviceProtocolSpecificProperty = 50;
        public const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;

        private const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] input, int inputSize,
            byte[] output, int outputSize, out int returned, IntPtr overlapped);

        // Other programs keep using the drive meanwhile; a failed open gives an invalid handle and
        // leaves the reason in Marshal.GetLastWin32Error.
        public static SafeFileHandle Open(string path, uint access, uint flags) =>
            CreateFileW(path, access, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, flags, IntPtr.Zero);

        // The bytes the request returned, or null when it failed (the reason in Marshal.GetLastWin32Error).
        public static byte[] Ioctl(SafeFileHandle h, uint code, int outSize, byte[] input)
        {
            var output = new byte[outSize];
            if (!DeviceIoControl(h, code, input, input?.Length ?? 0, output, outSize, out int returned, IntPtr.Zero))
                return null;
            Array.Resize(ref output, Math.Min(returned, outSize));
            return output;
        }
    }
}
