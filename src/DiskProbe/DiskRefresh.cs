/*
 * Rewrites blocks of an image or physical drive in place. Each block is read, written back
 * unchanged through a write-through handle, then read again and compared, and the timings are
 * tallied in a RefreshResult. Refusal returns the reason a drive must not be refreshed, or an
 * empty string when it may be. Run locks and dismounts every volume of a physical drive before
 * opening it for writing. It then walks either a list of slow blocks or the whole drive in 1 MiB
 * steps, and its finally block releases the volumes whatever happened.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DiskProbe;

// What one refresh did. The counts add up over the runs during and after a block test.
internal sealed class RefreshResult
{
    /// <summary>
    /// Done counts every block handled, including unreadable ones that were skipped.
    /// </summary>
    public int Total, Done, Rewritten, Faster, Skipped, VerifyFailed;
    public bool Stopped, Whole;
    public string Aborted = "";
    public double Seconds;
    public long BytesDone, BytesTotal;

    public string Summary()
    {
        // Faster counts blocks that read back the same in under ScanResult.Limits[1] ms, the limit
        // at which the block test lists a block as slow.
        string s = $"{Rewritten:N0} of {Total:N0} block(s) rewritten, {Faster:N0} now read in under {ScanResult.Limits[1]} ms";
        if (Skipped > 0) s += $", {Skipped:N0} unreadable left alone";
        if (VerifyFailed > 0) s += $", {VerifyFailed:N0} did not read back the same";
        return s + ".";
    }

    public void Add(RefreshResult other)
    {
        // Total is set before Done grows, so it becomes this result's finished blocks plus the
        // other run's total. With 3 of 10 done here and 5 of 5 there, Total is 8 and Done is 8.
        // BytesTotal is computed in the same order.
        Total = Done + other.Total; Done += other.Done; Rewritten += other.Rewritten; Faster += other.Faster;
        Skipped += other.Skipped; VerifyFailed += other.VerifyFailed;
        Seconds += other.Seconds; BytesTotal = BytesDone + other.BytesTotal; BytesDone += other.BytesDone;
    }
}

// Reads a block and writes the same bytes back, so the drive stores them anew.
internal static class DiskRefresh
{
    private const int WholeBlock = 1024 * 1024;       // the whole drive goes in the block test's steps
    private const uint FILE_FLAG_WRITE_THROUGH = 0x80000000;
    private const uint FSCTL_LOCK_VOLUME = 0x00090018, FSCTL_UNLOCK_VOLUME = 0x0009001C, FSCTL_DISMOUNT_VOLUME = 0x00090020;

    public static string Refusal(DriveInfoEx d)
    {
        if (d.Demo != null) return "This is a simulated drive - there is nothing to write to.";
        if (d.IsFile) return "";
        // The volumes of the disk Windows runs from can't be locked, and writing under them is no place to experiment.
        string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "";
        // Keeps only the letter and colon, so a root of "C:\" gives "C:". A root without a drive
        // letter leaves sys empty, and the check is skipped.
        string sys = root.Length >= 2 && root[1] == ':' ? root.Substring(0, 2).ToUpperInvariant() : "";
        if (sys.Length > 0 && Letters(d).Contains(sys))
            return $"{d.Model} holds Windows ({sys}). Refreshing is refused on the Windows disk: its volumes can't be locked while Windows runs from them.";
        return "";
    }

    // blocks null = the whole drive.
    public static void Run(DriveInfoEx d, SlowBlock[] blocks, RefreshResult res, CancellationToken token, ConcurrentQueue<string> log)
    {
        var clock = Stopwatch.StartNew();
        res.Whole = blocks == null;
        // With no list, the count rounds up to include a partial last block. A 2.5 MiB drive gives
        // 3 blocks, the last one 0.5 MiB.
        res.Total = blocks?.Length ?? (int)((d.Size + WholeBlock - 1) / WholeBlock);
        res.BytesTotal = blocks?.Sum(b => (long)b.Bytes) ?? d.Size;
        var volumes = new List<SafeFileHandle>();
        try
        {
            // Volumes locked before a failure are already in the list, so the finally block still
            // releases them.
            if (!d.IsFile && !Lock(d, volumes, res, log)) return;
            using var disk = Open(d, res, log);
            if (disk == null) return;
            int most = blocks == null ? WholeBlock : blocks.Max(b => b.Bytes);
            // Both buffers are sized for the largest block and reused for every block. The
            // read-back goes into the second buffer so it can be compared with the data that was
            // written.
            byte[] data = new byte[most], again = new byte[most];
            for (int i = 0; i < res.Total; i++)
            {
                if (token.IsCancellationRequested) { res.Stopped = true; break; }
                long offset = blocks == null ? (long)i * WholeBlock : blocks[i].Offset;
                int bytes = blocks == null ? (int)Math.Min(WholeBlock, d.Size - offset) : blocks[i].Bytes;
                // Per-block log lines are wanted only for a list of slow blocks, not for every
                // block of the whole drive.
                if (!Block(d, disk, offset, bytes, data, again, !res.Whole, res, log)) break;
                res.Done++;
                res.BytesDone += bytes;
            }
        }
        finally
        {
            // This runs even when locking, opening or a write failed, so no volume stays locked.
            foreach (var h in volumes) { Native.Ioctl(h, FSCTL_UNLOCK_VOLUME, 0, null); h.Dispose(); }
            if (volumes.Count > 0) log.Enqueue("Volumes " + d.Letters + " released.");
            res.Seconds = clock.Elapsed.TotalSeconds;
        }
    }

    // Windows writes to a mounted volume whenever it likes, so each one is locked
    // and dismounted before a block under it is touched.
    private static bool Lock(DriveInfoEx d, List<SafeFileHandle> volumes, RefreshResult res, ConcurrentQueue<string> log)
    {
        foreach (string letter in Letters(d))
        {
            var h = Native.Open(@"\\.\" + letter, Native.GENERIC_READ | Native.GENERIC_WRITE, 0);
            // One volume that can't be locked aborts the whole run, since Windows could write to a
            // mounted volume at any time.
            if (h.IsInvalid || Native.Ioctl(h, FSCTL_LOCK_VOLUME, 0, null) == null)
            {
                h.Dispose();
                res.Aborted = $"Volume {letter} could not be locked - close every program and window that uses it, then try again.";
                log.Enqueue(res.Aborted);
                return false;
            }
            volumes.Add(h);
            Native.Ioctl(h, FSCTL_DISMOUNT_VOLUME, 0, null);
            log.Enqueue($"Volume {letter} locked and dismounted.");
        }
        return true;
    }

    private static FileStream? Open(DriveInfoEx d, RefreshResult res, ConcurrentQueue<string> log)
    {
        // A buffer size of 1 turns off the FileStream's own buffering, and write-through sends
        // each write on to the file or drive.
        if (d.IsFile) return new FileStream(d.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, FileOptions.WriteThrough);
        var h = Native.Open(d.Path, Native.GENERIC_READ | Native.GENERIC_WRITE, FILE_FLAG_WRITE_THROUGH);
        if (!h.IsInvalid) return new FileStream(h, FileAccess.ReadWrite, 1);
        h.Dispose();
        res.Aborted = d.Path + " could not be opened for writing - DiskProbe needs to run as administrator.";
        log.Enqueue(res.Aborted);
        return null;
    }

    // One block: read, write back, read again. False when the run can't go on.
    private static bool Block(DriveInfoEx d, FileStream disk, long offset, int bytes, byte[] data, byte[] again, bool each, RefreshResult res, ConcurrentQueue<string> log)
    {
        // The LBA is used only in the log. For example, an offset of 1 MiB with 512-byte sectors
        // is LBA 2,048.
        long lba = offset / d.LogicalSector;
        double before = Read(disk, offset, data, bytes);
        // An unreadable block gets no write, because there are no bytes to write back. Returning
        // true lets the run go on.
        if (before < 0)
        {
            res.Skipped++;
            log.Enqueue($"LBA {lba:N0}: unreadable - left alone.");
            return true;
        }
        try
        {
            disk.Position = offset;
            disk.Write(data, 0, bytes);
            disk.Flush();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)   // a volume nobody could lock refuses writes
        {
            res.Aborted = $"Writing at LBA {lba:N0} failed: {ex.Message}";
            log.Enqueue(res.Aborted);
            return false;
        }
        res.Rewritten++;
        double after = Read(disk, offset, again, bytes);
        bool same = after >= 0;
        // A failed read-back counts as a mismatch without comparing any bytes.
        for (int i = 0; same && i < bytes; i++) same = data[i] == again[i];
        if (!same)
        {
            res.VerifyFailed++;
            log.Enqueue($"LBA {lba:N0}: rewritten, but it " + (after < 0 ? "could not be read back." : "did not read back the same."));
        }
        else if (after < ScanResult.Limits[1]) res.Faster++;
        if (same && each) log.Enqueue($"LBA {lba:N0}: rewritten, {before:0} ms before, {after:0} ms now.");
        return true;
    }

    // Milliseconds the read took, or -1 when it failed or came up short.
    private static double Read(FileStream disk, long offset, byte[] buf, int bytes)
    {
        var t = Stopwatch.StartNew();
        try
        {
            disk.Position = offset;
            int got = 0, n;
            while (got < bytes && (n = disk.Read(buf, got, bytes - got)) > 0) got += n;
            // A short read counts as a failure, so Block never compares against a partly filled
            // buffer.
            return got == bytes ? t.Elapsed.TotalMilliseconds : -1;
        }
        catch (IOException) { return -1; }
    }

    internal static string[] Letters(DriveInfoEx d) => d.Letters.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
}
