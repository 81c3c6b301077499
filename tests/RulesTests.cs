/*
 * Checks three shared rules: the length-prefixed frames of WireProtocol, how ProcessedEventStore
 * loads, prunes and matches ids, and how UserDataLayout.EnsureMigrated moves files from the old
 * data folder.
 */
using System.Text.Json;
using ScanRepeater.Common;
using Xunit;

namespace ScanRepeater.Receiver.Tests;

public sealed class RulesTests : TempDataTest {
    [Fact]
    public async Task WireProtocol_FramesMessages_AndRejectsBrokenFrames() {
        var stream = new MemoryStream();
        // A 300-character value pushes the frame length past 255, so the second length byte is not
        // zero.
        await WireProtocol.WriteAsync(stream, new WireMessage { Type = "scan", Value = new string('x', 300) }, new SemaphoreSlim(1, 1), default);
        byte[] frame = stream.ToArray();
        int length = frame.Length - 4;
        // The header is a 4-byte little-endian body length that does not count the header itself.
        Assert.Equal(new[] { (byte)length, (byte)(length >> 8), (byte)0, (byte)0 }, frame.Take(4));
        stream.Position = 0;
        Assert.Equal(300, (await WireProtocol.ReadAsync(stream, default))!.Value!.Length);
        // A clean end after the last frame reads as null.
        Assert.Null(await WireProtocol.ReadAsync(stream, default));
        // A zero length is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => WireProtocol.ReadAsync(new MemoryStream(new byte[4]), default));
        // One byte over 1 MiB (1,048,577) is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => WireProtocol.ReadAsync(new MemoryStream(BitConverter.GetBytes(1024 * 1024 + 1)), default));
        // A header cut short after two bytes ends the stream.
        await Assert.ThrowsAsync<EndOfStreamException>(() => WireProtocol.ReadAsync(new MemoryStream(new byte[] { 5, 0 }), default));
        // A body one byte short also ends the stream.
        await Assert.ThrowsAsync<EndOfStreamException>(() => WireProtocol.ReadAsync(new MemoryStream(frame, 0, frame.Length - 1), default));
    }

    [Fact]
    public void ProcessedEventStore_IgnoresCase_SkipsBlankIds_AndPrunesOldAndSurplusEntries() {
        DateTimeOffset now = DateTimeOffset.Now;
        // Entries "id-0" to "id-10002" sit one minute apart, the oldest 10,003 minutes ago (under
        // seven days), plus "stale" at eight days old.
        var entries = Enumerable.Range(0, 10_003).Select(i => new { Id = "id-" + i, ProcessedAt = now.AddMinutes(i - 10_003) })
            .Append(new { Id = "stale", ProcessedAt = now.AddDays(-8) });
        Directory.CreateDirectory(UserDataLayout.DataDirectory);
        File.WriteAllText(Path.Combine(UserDataLayout.DataDirectory, "receiver-processed.json"), JsonSerializer.Serialize(entries));
        var store = new ProcessedEventStore();
        // "stale" is pruned for its age alone.
        Assert.False(store.Contains("stale"));
        // Ids 0 to 2 are pruned, leaving the newest 10,000 (ids 3 to 10002).
        Assert.False(store.Contains("id-2"));
        // Lookups ignore case.
        Assert.True(store.Contains("ID-3"));
        // A blank id is not kept, not even in the saved file.
        store.Add(" ");
        Assert.False(new ProcessedEventStore().Contains(" "));
    }

    [Fact]
    public void Migration_KeepsCurrentFiles_AndRemovesTheOldFolderOnceEmpty() {
        string oldDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScanRepeater");
        Directory.CreateDirectory(oldDirectory);
        Directory.CreateDirectory(UserDataLayout.DataDirectory);
        File.WriteAllText(Path.Combine(oldDirectory, "receiver-settings.json"), "old");
        File.WriteAllText(Path.Combine(UserDataLayout.DataDirectory, "receiver-settings.json"), "current");
        // An existing current file is kept, and the old folder stays because it still holds a
        // file.
        UserDataLayout.EnsureMigrated();
        Assert.Equal("current", File.ReadAllText(Path.Combine(UserDataLayout.DataDirectory, "receiver-settings.json")));
        Assert.True(Directory.Exists(oldDirectory));
        File.Delete(Path.Combine(UserDataLayout.DataDirectory, "receiver-settings.json"));
        // With no current file, the old file moves across and the emptied old folder is removed.
        UserDataLayout.EnsureMigrated();
        Assert.Equal("old", File.ReadAllText(Path.Combine(UserDataLayout.DataDirectory, "receiver-settings.json")));
        Assert.False(Directory.Exists(oldDirectory));
    }
}
