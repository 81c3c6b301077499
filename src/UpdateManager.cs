using System.Diagnostics;
using System.Net;
using System.Text.Json;
using ScanRepeater.Installation;

namespace ScanRepeater.Receiver;

internal static class UpdateManager {
    public static string CurrentVersion => typeof(UpdateManager).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// Reads the manifest, {"version": "1.2.0", "url": "..."} with the url absolute or relative to
    /// the manifest, and downloads a newer exe into a new temporary folder. Returns the text for the
    /// update labels and the downloaded exe, which is null when there is nothing to install.
    /// </summary>
    public static async Task<(string Message, string? DownloadedExe)> CheckAsync(string manifestUrl) {
        if (string.IsNullOrWhiteSpace(manifestUrl)) return ("Не указан адрес манифеста", null);
        try {
            var manifestUri = new Uri(manifestUrl.Trim());
            using var web = new WebClient();
            using JsonDocument manifest = JsonDocument.Parse(await web.DownloadStringTaskAsync(manifestUri));
            var version = Version.Parse(manifest.RootElement.GetProperty("version").GetString()!);
            if (version <= Version.Parse(CurrentVersion)) return ($"Установлена последняя версия {CurrentVersion}", null);
            string directory = Path.Combine(Path.GetTempPath(), "ScanRepeater.Update." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string exe = Path.Combine(directory, Path.GetFileName(SelfInstaller.ExePath));
            await web.DownloadFileTaskAsync(new Uri(manifestUri, manifest.RootElement.GetProperty("url").GetString()!), exe);
            return ($"Найдена версия {version}, устанавливается…", exe);
        } catch (Exception ex) {
            return ($"Ошибка проверки обновлений: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Hands the downloaded exe to the update switch, which waits for this process to exit.
    /// </summary>
    public static void StartUpdate(string downloadedExe) =>
        Process.Start(new ProcessStartInfo(downloadedExe, $"--apply-update \"{SelfInstaller.ExePath}\" {Process.GetCurrentProcess().Id}") { UseShellExecute = false });
}
