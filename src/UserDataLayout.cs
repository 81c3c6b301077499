namespace ScanRepeater.Common;

internal static class UserDataLayout {
    private static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// The same folder that ProcessedEventStore keeps its file in.
    /// </summary>
    public static string DataDirectory => Path.Combine(LocalData, "RenreVik", "Scan Repeater");

    /// <summary>
    /// Moves files from the older unbranded folder into the current one. A file that the current
    /// folder already has stays behind, and so does the old folder then.
    /// </summary>
    public static void EnsureMigrated() {
        string oldDirectory = Path.Combine(LocalData, "ScanRepeater");
        if (!Directory.Exists(oldDirectory)) return;
        Directory.CreateDirectory(DataDirectory);
        foreach (string file in Directory.GetFiles(oldDirectory)) {
            string target = Path.Combine(DataDirectory, Path.GetFileName(file));
            if (!File.Exists(target)) File.Move(file, target);
        }
        if (!Directory.EnumerateFileSystemEntries(oldDirectory).Any()) Directory.Delete(oldDirectory);
    }
}
