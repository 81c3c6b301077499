using System.Diagnostics;

namespace ScanRepeater.Installation;

/// <summary>
/// The update switch: a newly downloaded exe runs with
/// <c>--apply-update "&lt;target exe&gt;" &lt;process id&gt;</c> and puts itself in the target's place.
/// </summary>
internal static class UpdateBootstrap {
    public static bool TryHandle(string[] args) {
        if (args.Length < 3 || !string.Equals(args[0], "--apply-update", StringComparison.OrdinalIgnoreCase)) return false;
        string target = args[1];
        try {
            // The old copy must be gone before its exe can be overwritten. Under Mono WaitForExit
            // returns at once for a process that is not our child; HasExited tells the truth.
            Process oldCopy = Process.GetProcessById(int.Parse(args[2]));
            while (!oldCopy.HasExited) Thread.Sleep(200);
        } catch (ArgumentException) {
            // It has already exited.
        }
        File.Copy(SelfInstaller.ExePath, target, overwrite: true);
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target)! });
        return true;
    }
}
