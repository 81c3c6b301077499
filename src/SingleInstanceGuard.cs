using System.IO.Pipes;

namespace ScanRepeater.Common;

/// <summary>
/// One running copy per user. The first copy owns a named pipe; a later copy finds it by
/// connecting to it, which works under Mono too, where a named Mutex stays inside one process and a
/// second pipe server of the same name does not fail.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable {
    private readonly string _name;
    private readonly NamedPipeClientStream? _client;
    private NamedPipeServerStream? _server;

    private SingleInstanceGuard(string name, NamedPipeClientStream? client) {
        _name = name;
        _client = client;
        // The server is made at once so that the name is taken before the window exists.
        if (client is null) _server = NewServer();
    }

    public bool IsPrimary => _client is null;

    public static SingleInstanceGuard Create(string name) {
        var client = new NamedPipeClientStream(".", name, PipeDirection.Out);
        try {
            client.Connect(300);
            return new SingleInstanceGuard(name, client);
        } catch (Exception ex) when (ex is TimeoutException or IOException) {
            client.Dispose();
            return new SingleInstanceGuard(name, null);
        }
    }

    /// <summary>
    /// Sends one byte over the connection that Create made; the first copy acts on that byte, not
    /// on the connection, so the check in Create alone wakes nothing.
    /// </summary>
    public void NotifyPrimary() {
        if (_client is null) return;
        _client.WriteByte(1);
        _client.Flush();
    }

    public void StartActivationListener(Form form, Action action) {
        var thread = new Thread(() => {
            while (_server is { } server) {
                try {
                    server.WaitForConnection();
                    if (server.ReadByte() == 1) form.BeginInvoke(action);
                } catch (Exception) when (_server is null) {
                    return;
                } catch (IOException) {
                }
                // The next server is made before this one goes, so the name is never free.
                if (_server is not null) _server = NewServer();
                server.Dispose();
            }
        }) { IsBackground = true, Name = "SingleInstanceGuard" };
        thread.Start();
    }

    public void Dispose() {
        NamedPipeServerStream? server = _server;
        _server = null;
        server?.Dispose();
        _client?.Dispose();
    }

    private NamedPipeServerStream NewServer() =>
        new(_name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
}
