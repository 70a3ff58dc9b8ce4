using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskProbe;

// What the tests read: a simulated drive, an image file or a physical drive. A read says how long
// it took and returns 0 or the Win32 error code it failed with.
internal abstract class BlockSource : IDisposable
{
    public long Length { get; protected set; }
    public int SectorSize { get; protected set; }

    public abstract int Read(long offset, int bytes, out double milliseconds);

    // Ends a read in flight, so Stop does not wait for a drive that is busy retrying a sector.
    public virtual void Cancel() { }

    public virtual void Dispose() { }

    // blockSize is the largest read the tests ask for.
    public static BlockSource Open(DriveInfoEx d, int blockSize)
    {
        if (d.Demo != null) return new DemoSource(d);
        if (d.IsFile) return new FileSource(d, blockSize);
        return new DriveSource(d, blockSize);
    }
}

// An image file, through plain file reads. The file may come from the cache; it is not a drive.
internal sealed class FileSource : BlockSource
{
    private readonly FileStream _file;
    private readonly byte[] _buf;

    public FileSource(DriveInfoEx d, int blockSize)
    {
        _file = new FileStream(d.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096);
        _buf = new byte[blockSize];
        Length = d.Size;
        SectorSize = d.LogicalSector;
    }

    public override int Read(long offset, int bytes, out double milliseconds)
    {
        var clock = Stopwatch.StartNew();
        int err = 0;
        try
        {
            _file.Position = offset;
            int done = 0, n;
            while (done < bytes && (n = _file.Read(_buf, done, bytes - done)) > 0) done += n;
            if (done < bytes) err = 38;                          // ERROR_HANDLE_EOF: the file got shorter
        }
        catch (IOException ex)
        {
            err = ex.HResult & 0xFFFF;
            if (err == 0) err = 0x1F;                            // ERROR_GEN_FAILURE
        }
        milliseconds = clock.Elapsed.TotalMilliseconds;
        return err;
    }

    public override void Dispose() => _file.Dispose();
}

// \\.\PhysicalDriveN, read past the Windows cache: unbuffered reads at sector-aligned offsets into a
// page-aligned buffer, each one timed, so the time is the drive's own.
internal sealed class DriveSource : BlockSource
{
    private const uint NoBuffering = 0x20000000;
    private const uint MemCommit = 0x1000, MemReserve = 0x2000, MemRelease = 0x8000, PageReadWrite = 0x04;

    private readonly SafeFileHandle _h;
    private IntPtr _buf;

    public DriveSource(DriveInfoEx d, int blockSize)
    {
        _h = Native.Open(d.Path, Native.GENERIC_READ, NoBuffering);
        if (_h.IsInvalid)
            throw new IOException($"Could not open {d.Path}: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
        _buf = VirtualAlloc(IntPtr.Zero, (UIntPtr)(uint)blockSize, MemCommit | MemReserve, PageReadWrite);
        if (_buf == IntPtr.Zero) { _h.Dispose(); throw new OutOfMemoryException(); }
        Length = d.Size;
        SectorSize = d.LogicalSector;
    }

    public override int Read(long offset, int bytes, out double milliseconds)
    {
        var clock = Stopwatch.StartNew();
        int err = 0, done = 0;
        if (!SetFilePointerEx(_h, offset, IntPtr.Zero, 0) || !ReadFile(_h, _buf, bytes, out done, IntPtr.Zero))
            err = Marshal.GetLastWin32Error();
        else if (done < bytes) err = 38;                         // ERROR_HANDLE_EOF: read past the end
        milliseconds = clock.Elapsed.TotalMilliseconds;
        return err;
    }

    // The read in flight fails with ERROR_OPERATION_ABORTED and the test sees Stop.
    public override void Cancel()
    {
        if (!_h.IsClosed) CancelIoEx(_h, IntPtr.Zero);
    }

    public override void Dispose()
    {
        _h.Dispose();
        if (_buf != IntPtr.Zero) { VirtualFree(_buf, UIntPtr.Zero, MemRelease); _buf = IntPtr.Zero; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFilePointerEx(SafeFileHandle h, long distance, IntPtr newPointer, uint method);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle h, IntPtr buffer, int bytes, out int read, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle h, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint type, uint protect);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualFree(IntPtr address, UIntPtr size, uint type);
}
