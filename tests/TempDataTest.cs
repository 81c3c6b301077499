using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The WinForms tests share one display and the tests share the user's registry and pipe names.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanRepeater.Receiver.Tests;

/// <summary>
/// Gives each test its own LocalApplicationData, which Mono takes from XDG_DATA_HOME.
/// </summary>
public abstract class TempDataTest : IDisposable {
    protected static readonly string ReceiverExe = typeof(MainForm).Assembly.Location;
    protected readonly string DataHome = Path.Combine(Path.GetTempPath(), "receiver-tests-" + Guid.NewGuid().ToString("N"));

    protected TempDataTest() {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public virtual void Dispose() => Directory.Delete(DataHome, recursive: true);

    /// <summary>
    /// Runs the message loop, so that the form's awaits go on, until done says so.
    /// </summary>
    protected static void Pump(Func<bool> done, int seconds = 10) {
        var stopwatch = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(stopwatch.Elapsed.TotalSeconds < seconds, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    protected static void Wait(double seconds) {
        var stopwatch = Stopwatch.StartNew();
        Pump(() => stopwatch.Elapsed.TotalSeconds >= seconds, (int)seconds + 5);
    }

    protected static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    protected static string? StartEntry() =>
        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("ScanRepeater.Receiver") as string;
}
