/*
 * Frames JSON messages over a stream, where each message is a 4-byte little-endian length followed
 * by that many bytes of UTF-8 JSON using web (camelCase) naming. WireMessage is a flat set of
 * optional fields for all message kinds, which are told apart by Type. A clean end of stream
 * between frames makes a read return null. Each write sends a whole frame under a semaphore the
 * caller supplies, so concurrent senders never interleave.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace ScanRepeater.Receiver;

internal sealed class WireMessage {
    public string Type { get; set; } = "";
    public string? Id { get; set; }
    public string? Role { get; set; }
    public string? KeyFingerprint { get; set; }
    public string? ClientId { get; set; }
    public string? Name { get; set; }
    public string? Channel { get; set; }
    public string? Value { get; set; }
    public string? Suffix { get; set; }
    public string? Source { get; set; }
    public string? SourceClientId { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
}

internal static class WireProtocol {
    private const int MaxPayload = 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task<WireMessage?> ReadAsync(Stream stream, CancellationToken cancellationToken) {
        byte[] header = new byte[4];
        if (!await ReadExactOrEofAsync(stream, header, cancellationToken)) return null;
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Lengths that are zero, negative or over 1 MiB reject the frame; header bytes 00 00 20 00
        // give 2,097,152 and throw.
        if (length <= 0 || length > MaxPayload) throw new InvalidDataException($"Invalid frame length: {length}");
        byte[] payload = new byte[length];
        // The header has already arrived, so a stream that ends before the payload is complete
        // counts as an error, not a clean close.
        if (!await ReadExactOrEofAsync(stream, payload, cancellationToken)) throw new EndOfStreamException();
        return JsonSerializer.Deserialize<WireMessage>(payload, JsonOptions) ?? throw new InvalidDataException("Invalid JSON payload");
    }

    public static async Task WriteAsync(Stream stream, WireMessage message, SemaphoreSlim sendLock, CancellationToken cancellationToken) {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        // Serialisation and the header are done before waiting, so the lock covers only the write
        // and flush.
        await sendLock.WaitAsync(cancellationToken);
        try {
            await stream.WriteAsync(header, cancellationToken);
            await stream.WriteAsync(payload, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        } finally {
            sendLock.Release();
        }
    }

    private static async Task<bool> ReadExactOrEofAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken) {
        int offset = 0;
        while (offset < buffer.Length) {
            int read = await stream.ReadAsync(buffer.AsMemory(offset), cancellationToken);
            // A read of zero bytes means the stream ended, which counts as a clean close only when
            // nothing of this buffer has been read yet.
            if (read == 0) {
                if (offset == 0) return false;
                throw new EndOfStreamException();
            }
            offset += read;
        }
        return true;
    }
}
