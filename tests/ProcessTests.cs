/*
 * Runs the built receiver exe as a separate process and checks the update check and the installer
 * from the outside. ProcessTests counts wake-ups through the activation listener on a hidden form;
 * every receiver copy it starts, including one launched by an update, shows up as one wake-up.
 * UpdateAndInstallTests serves manifests and builds from an HttpListener on a free loopback port,
 * then installs and uninstalls into the test's data folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ScanRepeater.Common;
using ScanRepeater.Installation;
using Xunit;

namespace ScanRepeater.Receiver.Tests;

/// <summary>
/// Starts the built receiver as a user does. The test holds the single-instance name, so every
/// receiver it starts is a second copy that wakes the test and exits.
/// </summary>
public sealed class ProcessTests : TempDataTest {
    /// <summary>
    /// Created in the constructor, so the name is held before any receiver process starts.
    /// </summary>
    private readonly SingleInstanceGuard _guard = SingleInstanceGuard.Create("RenreVik.ScanRepeater.Receiver");
    private readonly Form _window = new();
    private int _wakeUps;

    public ProcessTests() {
        _ = _window.Handle;
        // Each activation from a second copy increments the counter.
        _guard.StartActivationListener(_window, () => _wakeUps++);
    }

    [Fact]
    public void SecondStart_WakesTheFirstCopy_MovesOldDataAndExits() {
        Assert.True(_guard.IsPrimary);
        // A settings file in the old folder must be moved into UserDataLayout.DataDirectory by the
        // second copy before it exits.
        string oldDirectory = Path.Combine(DataHome, "ScanRepeater");
        Directory.CreateDirectory(oldDirectory);
        File.WriteAllText(Path.Combine(oldDirectory, "receiver-settings.json"), "{}");
        using Process second = Process.Start(new ProcessStartInfo(ReceiverExe) { UseShellExecute = false })!;
        // Waits up to 30 seconds for the wake-up and the exit.
        Pump(() => _wakeUps == 1 && second.HasExited, 30);
        Assert.Equal(0, second.ExitCode);
        Assert.True(File.Exists(Path.Combine(UserDataLayout.DataDirectory, "receiver-settings.json")));
    }

    [Fact]
    public void ApplyUpdate_WaitsForTheOldCopy_ReplacesTheTarget_AndStartsIt() {
        // The target file's text is replaced by the bytes of the real receiver exe.
        string target = Path.Combine(DataHome, "ScanRepeater.Receiver.exe");
        File.WriteAllText(target, "old build");
        using Process oldCopy = Process.Start("sleep", "3")!;
        using Process update = Process.Start(new ProcessStartInfo(ReceiverExe, $"--apply-update \"{target}\" {oldCopy.Id}") { UseShellExecute = false })!;
        // The wake-up comes from the started target, which is a receiver copy meeting the held
        // guard.
        Pump(() => _wakeUps == 1, 40);
        Assert.True(oldCopy.HasExited);
        // The target is now byte-for-byte the receiver exe.
        Assert.Equal(File.ReadAllBytes(ReceiverExe), File.ReadAllBytes(target));
        Pump(() => update.HasExited);
    }

    /// <summary>
    /// The guard goes first, releasing the single-instance name.
    /// </summary>
    public override void Dispose() {
        _guard.Dispose();
        _window.Dispose();
        base.Dispose();
    }
}

public sealed class UpdateAndInstallTests : TempDataTest {
    [Fact]
    public async Task UpdateCheck_DownloadsANewerBuild_SaysUpToDate_OrTheError() {
        byte[] build = { 1, 2, 3 };
        var files = new Dictionary<string, byte[]> {
            ["/new/manifest.json"] = Encoding.UTF8.GetBytes("{\"version\": \"1.2.0\", \"url\": \"files/ScanRepeater.Receiver.exe\"}"),
            ["/new/files/ScanRepeater.Receiver.exe"] = build,
            ["/same/manifest.json"] = Encoding.UTF8.GetBytes("{\"version\": \"1.0.0\", \"url\": \"x.exe\"}"),
        };
        // Binding port 0 reveals a free port, which is released for HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add(root);
        http.Start();
        // Serves the files table by path, with 404 for anything else, until the listener stops.
        _ = Task.Run(() => {
            while (http.IsListening) {
                HttpListenerContext context = http.GetContext();
                if (files.TryGetValue(context.Request.Url.AbsolutePath, out byte[]? body)) context.Response.OutputStream.Write(body, 0, body.Length);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        (string message, string? exe) = await UpdateManager.CheckAsync(root + "new/manifest.json");
        Assert.Equal("Найдена версия 1.2.0, устанавливается…", message);
        Assert.Equal(build, File.ReadAllBytes(exe!));
        // The download lands in its own folder, deleted here.
        Directory.Delete(Path.GetDirectoryName(exe)!, recursive: true);
        // Version 1.0.0 equals the running build, so nothing is downloaded.
        Assert.Equal(("Установлена последняя версия 1.0.0", null), await UpdateManager.CheckAsync(root + "same/manifest.json"));
        (message, exe) = await UpdateManager.CheckAsync(root + "missing.json");
        Assert.StartsWith("Ошибка проверки обновлений: ", message);
        Assert.Null(exe);
    }

    [Fact]
    public void Install_CopiesTheProgramWithTheStartEntry_UninstallRemovesBoth() {
        Assert.True(SelfInstaller.TryHandle(new[] { "--install" }));
        string installed = Path.Combine(SelfInstaller.InstallDirectory, "ScanRepeater.Receiver.exe");
        Assert.Equal(File.ReadAllBytes(ReceiverExe), File.ReadAllBytes(installed));
        // Dependencies such as System.Text.Json.dll are copied along with the exe.
        Assert.True(File.Exists(Path.Combine(SelfInstaller.InstallDirectory, "System.Text.Json.dll")));
        Assert.Equal($"\"{installed}\" --startup", StartEntry());
        Assert.True(SelfInstaller.TryHandle(new[] { "--uninstall" }));
        Assert.False(Directory.Exists(SelfInstaller.InstallDirectory));
        Assert.Null(StartEntry());
    }
}
