namespace ScanRepeater.Receiver;

/// <summary>
/// Newer .NET generates this class; on net48 the program holds it.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
