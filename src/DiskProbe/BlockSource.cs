using System;

namespace DiskProbe
{
    // Declared for the build; the test engine issue writes it.
    internal abstract class BlockSource : IDisposable
    {
        public long Length { get; protected set; }
        public int SectorSize { get; protected set; }
        public abstract int Read(long offset, int bytes, out double milliseconds);
        public virtual void Cancel() { }
        public virtual void Dispose() { }
        public static BlockSource Open(DriveInfoEx d, int blockSize) => new DemoSource(d);
    }
}
