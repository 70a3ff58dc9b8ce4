using System;

namespace DiskProbe
{
    // Number and size formatting.
    //
    // Disk sizes follow the convention of drive and operating system vendors,
    // not computing: the gigabyte is 10^9 bytes, not 2^30. A "1 TB" drive holds
    // 1 000 000 000 000 bytes.
    internal static class Fmt
    {
        public static string Size(long bytes)
        {
            if (bytes >= 1_000_000_000_000L) return (bytes / 1e12).ToString("0.##") + " TB";
            if (bytes >= 1_000_000_000L)     return (bytes / 1e9).ToString("0.#") + " GB";
            if (bytes >= 1_000_000L)         return (bytes / 1e6).ToString("0.#") + " MB";
            return (bytes / 1e3).ToString("0") + " kB";
        }

        public static string Duration(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "-";
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            if (t.TotalHours >= 1)
                return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
            return $"{t.Minutes}:{t.Seconds:00}";
        }

        public static string Hours(long hours)
        {
            if (hours < 48) return $"{hours} h";
            if (hours < 24L * 365) return $"{hours:N0} h ({hours / 24} days)";
            return $"{hours:N0} h ({hours / 24.0 / 365.0:0.0} years)";
        }
    }
}
