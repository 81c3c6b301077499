using System.Collections.Concurrent;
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
    /// Runs the message loop and what the form's awaits posted, until done says so.
    /// </summary>
    protected static void Pump(Func<bool> done, int seconds = 10) {
        var stopwatch = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(stopwatch.Elapsed.TotalSeconds < seconds, "timed out");
            (SynchronizationContext.Current as PumpedContext)?.RunPosted();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Runs the message loop until the task, started once, is done.
    /// </summary>
    protected static void Complete(Task task, int seconds = 10) => Pump(() => task.IsCompleted, seconds);

    protected static void Wait(double seconds) {
        var stopwatch = Stopwatch.StartNew();
        Pump(() => stopwatch.Elapsed.TotalSeconds >= seconds, (int)seconds + 5);
    }

    /// <summary>
    /// Brings the form's awaits back to the test's thread, as they come back to the program's UI
    /// thread. Mono's WindowsFormsSynchronizationContext would post them to whichever thread made
    /// the first one, which may be an earlier test's.
    /// </summary>
    protected sealed class PumpedContext : SynchronizationContext {
        private readonly ConcurrentQueue<Action> _posted = new();

        public override void Post(SendOrPostCallback callback, object? state) => _posted.Enqueue(() => callback(state));

        public void RunPosted() {
            while (_posted.TryDequeue(out Action? action)) action();
        }
    }

    protected static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    protected static string? StartEntry() =>
        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("ScanRepeater.Receiver") as string;
}
