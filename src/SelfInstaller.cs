/*
 * Installs the program per user and manages its entry in the current user's Run key. TryHandle
 * handles --install by copying every .exe, .dll and .config file next to the running assembly into
 * InstallDirectory, overwriting old copies, and then pointing the start entry at the installed
 * exe. It handles --uninstall by removing the entry and the whole folder. It returns false when
 * neither flag is given; flags match ignoring case.
 */
using Microsoft.Win32;

namespace ScanRepeater.Installation;

internal static class SelfInstaller {
    /// <summary>
    /// This key under HKEY_CURRENT_USER holds the per-user start commands.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "ScanRepeater.Receiver";

    public static string ExePath => typeof(SelfInstaller).Assembly.Location;

    public static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        "RenreVik",
        "Scan Repeater");

    public static bool TryHandle(string[] args) {
        if (args.Contains("--install", StringComparer.OrdinalIgnoreCase)) {
            Directory.CreateDirectory(InstallDirectory);
            // Only files directly in the exe's folder are copied, not subfolders.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(ExePath)!))
                if (new[] { ".exe", ".dll", ".config" }.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    File.Copy(file, Path.Combine(InstallDirectory, Path.GetFileName(file)), overwrite: true);
            // The entry names the installed copy, not the exe that ran the install.
            SetStartWithWindows(true, Path.Combine(InstallDirectory, Path.GetFileName(ExePath)));
            return true;
        }
        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase)) {
            // The path is unused when removing the entry.
            SetStartWithWindows(false, "");
            if (Directory.Exists(InstallDirectory)) Directory.Delete(InstallDirectory, recursive: true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Writes or removes the per-user start entry, which starts the exe in the tray.
    /// </summary>
    public static void SetStartWithWindows(bool enabled, string exePath) {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so spaces in it survive; deleting a missing value does nothing.
        if (enabled) key.SetValue(EntryName, $"\"{exePath}\" --startup");
        else key.DeleteValue(EntryName, throwOnMissingValue: false);
    }
}
