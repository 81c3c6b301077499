/*
 * Remembers which event ids have been processed and keeps them as a JSON list in the user's local
 * application data folder, so repeats can be recognised after a restart. The constructor loads the
 * file, then prunes it and rewrites it only if pruning removed anything. Add stamps the id with
 * the current time, prunes and saves on every call. Entries expire after seven days, the set is
 * capped at 10,000, and all dictionary access goes through one lock.
 */
using System.Text.Json;

namespace ScanRepeater.Receiver;

internal sealed class ProcessedEventStore {
    private readonly string _path;
    private readonly object _sync = new();
    private Dictionary<string, DateTimeOffset> _items;

    public ProcessedEventStore() {
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenreVik",
            "Scan Repeater");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "receiver-processed.json");
        _items = LoadInternal();
        PruneAndSaveIfNeeded();
    }

    public bool Contains(string id) {
        if (string.IsNullOrWhiteSpace(id)) return false;
        lock (_sync) return _items.ContainsKey(id);
    }

    public void Add(string id) {
        if (string.IsNullOrWhiteSpace(id)) return;
        lock (_sync) {
            // Re-adding an id refreshes its timestamp, which starts its seven days again.
            _items[id] = DateTimeOffset.Now;
            PruneInternal();
            SaveInternal();
        }
    }

    private Dictionary<string, DateTimeOffset> LoadInternal() {
        try {
            // A missing file, or any read or parse failure caught below, gives an empty
            // case-insensitive set instead of an error.
            if (!File.Exists(_path)) return new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
            string content = File.ReadAllText(_path);
            var entries = JsonSerializer.Deserialize<List<Entry>>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<Entry>();
            // Blank ids are dropped, and ids that differ only in case merge and keep the latest
            // time; "A1" at 10:00 and "a1" at 11:00 become one entry at 11:00.
            return entries
                .Where(e => !string.IsNullOrWhiteSpace(e.Id))
                .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Max(e => e.ProcessedAt), StringComparer.OrdinalIgnoreCase);
        } catch {
            return new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void PruneAndSaveIfNeeded() {
        lock (_sync) {
            int before = _items.Count;
            PruneInternal();
            if (_items.Count != before) SaveInternal();
        }
    }

    private void PruneInternal() {
        DateTimeOffset cutoff = DateTimeOffset.Now.AddDays(-7);
        foreach (string id in _items.Where(x => x.Value < cutoff).Select(x => x.Key).ToArray())
            _items.Remove(id);
        if (_items.Count <= 10_000) return;
        // Over the cap, the earliest timestamps go first; with 10,003 entries left after expiry,
        // the three oldest are removed.
        foreach (string id in _items.OrderBy(x => x.Value).Take(_items.Count - 10_000).Select(x => x.Key).ToArray())
            _items.Remove(id);
    }

    private void SaveInternal() {
        // The data is written to a sibling .tmp file and then moved over the target, so a partial
        // write never replaces the existing file.
        string tempPath = _path + ".tmp";
        Entry[] entries = _items.OrderBy(x => x.Value).Select(x => new Entry { Id = x.Key, ProcessedAt = x.Value }).ToArray();
        File.WriteAllText(tempPath, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tempPath, _path, overwrite: true);
    }

    private sealed class Entry {
        public string Id { get; set; } = "";
        public DateTimeOffset ProcessedAt { get; set; }
    }
}
