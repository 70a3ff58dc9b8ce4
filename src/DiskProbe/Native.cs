using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace DiskProbe
{
    // Declared for the build; the issue on SMART from real drives writes it.
    internal static class Native
    {
        public const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0,
            IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
        public const uint StorageAccessAlignmentProperty = 6, StorageDeviceSeekPenaltyProperty = 7, StorageDeviceTrimProperty = 8;
        public static SafeFileHandle Open(string path, uint access, uint flags) => new SafeFileHandle(new IntPtr(-1), false);
        public static byte[] Ioctl(SafeFileHandle h, uint code, int outSize, byte[] input) => null;
    }
}
