// Stand-in for the relay server that the receiver connects to; not the real server. It speaks the
// receiver's frames (src/WireProtocol.cs, compiled in) on loopback only and sends each console
// line "<channel> <value>" as a scan to that channel's receivers.
// Usage: ScanServer [port] [password]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ScanRepeater.Receiver;

int port = args.Length > 0 ? int.Parse(args[0]) : 5700;
string fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(args.Length > 1 ? args[1] : "")));
var gate = new object();
var receivers = new List<Receiver>();
// Scans not yet acknowledged, by client id and scan id; sent again when that client connects again.
var unacked = new Dictionary<string, Dictionary<string, WireMessage>>();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1:{port}; type \"<channel> <value>\" to send a scan.");
_ = Task.Run(async () => {
    while (true) _ = Serve(await listener.AcceptTcpClientAsync());
});
while (Console.ReadLine() is { } line) {
    string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length < 2) continue;
    var scan = new WireMessage {
        Type = "scan", Id = Guid.NewGuid().ToString(), Channel = parts[0], Value = parts[1], Suffix = "\r\n", Source = "console",
        SourceClientId = "console", Timestamp = DateTimeOffset.Now,
    };
    Receiver[] targets;
    lock (gate) {
        targets = receivers.Where(r => r.Channel == scan.Channel).ToArray();
        foreach (Receiver receiver in targets) Unacked(receiver.ClientId)[scan.Id] = scan;
    }
    Console.WriteLine($"scan {scan.Id} to {targets.Length} receiver(s)");
    foreach (Receiver receiver in targets) _ = receiver.SendAsync(scan);
}
// Without a console the server goes on serving.
await Task.Delay(Timeout.Infinite);

Dictionary<string, WireMessage> Unacked(string clientId) =>
    unacked.TryGetValue(clientId, out var scans) ? scans : unacked[clientId] = new Dictionary<string, WireMessage>();

async Task Serve(TcpClient client) {
    using var _ = client;
    Receiver? receiver = null;
    try {
        NetworkStream stream = client.GetStream();
        var sendLock = new SemaphoreSlim(1, 1);
        while (await WireProtocol.ReadAsync(stream, CancellationToken.None) is { } message) {
            if (message.Type == "hello") {
                Console.WriteLine($"hello from {message.Name} ({message.ClientId}), channel \"{message.Channel}\"");
                string? error = message.KeyFingerprint != fingerprint ? "неверный пароль"
                    : string.IsNullOrWhiteSpace(message.Channel) ? "не указан канал" : null;
                if (error is not null) {
                    Console.WriteLine($"error: {error}");
                    await WireProtocol.WriteAsync(stream, new WireMessage { Type = "error", Error = error }, sendLock, CancellationToken.None);
                    return;
                }
                receiver = new Receiver(message.ClientId ?? "", message.Channel!, stream, sendLock);
                WireMessage[] resend;
                lock (gate) {
                    receivers.Add(receiver);
                    resend = Unacked(receiver.ClientId).Values.ToArray();
                }
                await receiver.SendAsync(new WireMessage { Type = "welcome" });
                foreach (WireMessage scan in resend) await receiver.SendAsync(scan);
            } else if (message.Type == "ack" && receiver is not null) {
                lock (gate) Unacked(receiver.ClientId).Remove(message.Id ?? "");
                Console.WriteLine($"ack {message.Id} from {receiver.ClientId}");
            }
        }
    } catch (Exception ex) {
        Console.WriteLine($"error: {ex.Message}");
    } finally {
        if (receiver is not null) lock (gate) receivers.Remove(receiver);
    }
}

sealed record Receiver(string ClientId, string Channel, NetworkStream Stream, SemaphoreSlim SendLock) {
    public Task SendAsync(WireMessage message) => WireProtocol.WriteAsync(Stream, message, SendLock, CancellationToken.None);
}
