using System.Collections.Concurrent;
using System.Threading;

namespace DiskProbe
{
    // Declared for the build; the issue on refresh and TRIM writes them.
    internal sealed class RefreshResult
    {
        public int Total, Done, Rewritten, Faster, Skipped, VerifyFailed;
        public bool Stopped, Whole;
        public string Aborted = "";
        public double Seconds;
        public long BytesDone, BytesTotal;
        public string Summary() => "";
        public void Add(RefreshResult other) { }
    }
    internal static class DiskRefresh
    {
        public static string Refusal(DriveInfoEx d) => "Not written yet.";
        public static void Run(DriveInfoEx d, SlowBlock[] blocks, RefreshResult res, CancellationToken token, ConcurrentQueue<string> log) { }
    }
    internal static class TrimRunner
    {
        public static string Refusal(DriveInfoEx d) => "Not written yet.";
        public static bool Run(DriveInfoEx d, CancellationToken token, ConcurrentQueue<string> log) => false;
        public static bool WindowsTrimOn() => true;
    }
}
