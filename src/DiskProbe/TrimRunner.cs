/*
 * Decides whether TRIM can be sent to a drive and, if so, runs Windows' defrag tool with /L on
 * each of its volumes in turn. Refusal is the check before Run: it returns the reason for a
 * refusal, or "" when nothing stands in the way. Run streams the tool's output into a shared queue
 * and stops between or during volumes when the token is cancelled. WindowsTrimOn reads whether
 * Windows has its delete notifications turned off.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace DiskProbe;

// TRIM is Windows' own job: its defrag tool re-sends it for the free space of a volume.
internal static class TrimRunner
{
    /// <summary>
    /// Checks run in order, so the first matching reason is the one reported.
    /// </summary>
    public static string Refusal(DriveInfoEx d)
    {
        if (d.Demo != null) return "This is a simulated drive - TRIM only goes to a real SSD.";
        if (d.IsFile) return "An image file is not a drive - TRIM is sent to the volumes of an SSD.";
        if (d.Kind is not (DriveKind.Ssd or DriveKind.Nvme)) return $"{d.Model} is not an SSD or NVMe drive - TRIM is only for those.";
        if (d.Letters.Length == 0) return $"{d.Model} has no volume with a drive letter - Windows runs TRIM on volumes, so there is nothing to run it on.";
        // Only a drive that reports no TRIM is refused here; the message differs for USB.
        if (d.Trim == false)
            return d.BusType == 7 // USB
                ? $"TRIM does not reach {d.Model} through its USB enclosure, so Windows can't send it. Connected directly, it would."
                : $"{d.Model} does not report TRIM support the way it is connected, so Windows can't send it.";
        return "";
    }

    // One volume after the other; true when every one of them finished.
    public static bool Run(DriveInfoEx d, CancellationToken token, ConcurrentQueue<string> log)
    {
        bool ok = true;
        foreach (string letter in DiskRefresh.Letters(d))
        {
            if (token.IsCancellationRequested) { log.Enqueue("TRIM stopped."); return false; }
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "defrag.exe"), letter + " /L")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = new Process { StartInfo = psi };
            // Runs on the process's reader threads, hence the concurrent queue; blank lines are
            // skipped and the rest indented.
            DataReceivedEventHandler echo = (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) log.Enqueue("    " + e.Data.Trim()); };
            p.OutputDataReceived += echo;
            p.ErrorDataReceived += echo;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Polls every 250 ms so a cancel is seen while defrag runs; killing it also skips the
            // remaining volumes.
            while (!p.WaitForExit(250))
            {
                if (!token.IsCancellationRequested) continue;
                p.Kill();
                log.Enqueue($"TRIM on {letter} stopped.");
                return false;
            }
            // The wait without a timeout also lets the redirected output finish arriving.
            p.WaitForExit();                            // the last lines of output
            // A failed volume does not stop the next one; it only makes the result false.
            if (p.ExitCode == 0) log.Enqueue($"TRIM on {letter} done.");
            else { ok = false; log.Enqueue($"TRIM on {letter} failed - defrag ended with code {p.ExitCode}."); }
        }
        // True also when there was no volume to run on.
        return ok;
    }

    /// <summary>
    /// A DisableDeleteNotify of 1 means off; a missing key or value, or one that is not an int,
    /// counts as on.
    /// </summary>
    public static bool WindowsTrimOn()
        => !(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\FileSystem", "DisableDeleteNotify", 0) is int v && v == 1);
}
