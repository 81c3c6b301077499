/*
 * Drives MainForm on the test thread against a loopback TcpListener, with each test playing the
 * server by hand through WireProtocol frames. NewForm writes the settings file before the form
 * reads it, then swaps in PumpedContext as the thread's synchronization context. Private controls
 * are reached by their text through Descendants, or by field name through Field, so renaming a
 * field, a label or a button breaks these tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ScanRepeater.Common;
using ScanRepeater.Installation;
using Xunit;

namespace ScanRepeater.Receiver.Tests;

public sealed class MainFormTests : TempDataTest {
    /// <summary>
    /// Port 0 asks the system for a free port; Port reads back the one chosen.
    /// </summary>
    private readonly TcpListener _server = new(IPAddress.Loopback, 0);

    public MainFormTests() => _server.Start();

    private int Port => ((IPEndPoint)_server.LocalEndpoint).Port;

    [Fact]
    public void Window_ShowsSavedSettings_UnmasksPassword_AndClosesToTray() {
        using MainForm form = NewForm("{\"Channel\":\"kassa-7\",\"Password\":\"pw\"}");
        form.Show();
        TextBox password = Find<TextBox>(form, t => t.Text == "pw");
        Assert.True(password.UseSystemPasswordChar);
        Find<TextBox>(form, t => t.Text == "kassa-7");
        Find<Label>(form, l => l.Text.EndsWith("v1.0.0"));
        // Ticking "Показать" must unmask the same password box.
        Find<CheckBox>(form, c => c.Text == "Показать").Checked = true;
        Assert.False(password.UseSystemPasswordChar);
        // "Закрыть" must hide the window and show the tray icon instead of closing.
        Find<Button>(form, b => b.Text == "Закрыть").PerformClick();
        Assert.False(form.Visible);
        Assert.True(Field<NotifyIcon>(form, "_trayIcon").Visible);
    }

    [Fact]
    public async Task Connect_SendsHello_TypesEachScanOnce_AndAcksEveryOne() {
        using MainForm form = NewForm($"{{\"Host\":\"127.0.0.1\",\"TcpPort\":{Port},\"Channel\":\"kassa\",\"Password\":\"pw\",\"ReceiverName\":\"till\"}}");
        form.Show();
        // Activated so the form is in front when SendKeys types.
        form.Activate();
        // Scripted server: read hello, send welcome and scan "e-1", read its ack, resend the same
        // id as "E-1", read that ack.
        Task<WireMessage[]> server = Task.Run(async () => {
            using TcpClient client = await _server.AcceptTcpClientAsync();
            var peer = new Peer(client);
            WireMessage hello = await peer.Read();
            await peer.Send(new WireMessage { Type = "welcome" });
            await peer.Send(Scan("e-1"));
            WireMessage firstAck = await peer.Read();
            // The same id again, in other case, as a server resending an unacknowledged scan does.
            await peer.Send(Scan("E-1"));
            return new[] { hello, firstAck, await peer.Read() };
        });
        // Not awaited; the connection loop keeps running while the test waits on the scripted
        // server.
        _ = form.ConnectAsync();
        // Connect has read the fields; the channel box now takes the typed codes.
        TextBox focused = Find<TextBox>(form, t => t.Text == "kassa");
        // Emptied and focused, so the box ends up holding only what SendKeys typed.
        focused.Clear();
        focused.Focus();
        Complete(server);
        WireMessage[] received = await server;
        using var sha = SHA256.Create();
        string fingerprint = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("pw")).Select(b => b.ToString("x2")));
        WireMessage hello = received[0];
        Assert.Equal(("hello", "receiver", fingerprint, "till", "kassa"), (hello.Type, hello.Role, hello.KeyFingerprint, hello.Name, hello.Channel));
        Assert.True(Guid.TryParse(hello.ClientId, out _));
        // The duplicate is acknowledged although it is not typed.
        Assert.Equal(new[] { "ack e-1", "ack E-1" }, received.Skip(1).Select(m => $"{m.Type} {m.Id}"));
        Assert.Equal("Подключено", Field<Label>(form, "_connectionStatus").Text);
        Assert.StartsWith("4600123 (console, ", Field<Label>(form, "_lastScan").Text);
        // Exactly one copy of the code: the suffix becomes Enter, which adds no text to a
        // single-line box, and the repeat is skipped.
        Assert.Equal("4600123", focused.Text);
        // A new store reads the saved file, so this proves the id was written to disk.
        Assert.True(new ProcessedEventStore().Contains("e-1"));
    }

    [Fact]
    public void DroppedConnection_IsTriedAgain_TheServersErrorEndsIt() {
        using MainForm form = NewForm($"{{\"Host\":\"127.0.0.1\",\"TcpPort\":{Port},\"Channel\":\"kassa\"}}");
        Task server = Task.Run(async () => {
            // The first socket closes right after the welcome, which gives the "сервер закрыл
            // соединение" failure and a retry after 5 seconds.
            using (TcpClient first = await _server.AcceptTcpClientAsync()) {
                var peer = new Peer(first);
                await peer.Read();
                await peer.Send(new WireMessage { Type = "welcome" });
            }
            using TcpClient second = await _server.AcceptTcpClientAsync();
            var again = new Peer(second);
            await again.Read();
            await again.Send(new WireMessage { Type = "error", Error = "неверный пароль" });
        });
        form.StartRuntime();
        // Twenty seconds leaves room for the 5-second retry.
        Complete(server, 20);
        Pump(() => Field<Label>(form, "_connectionStatus").Text == "Ошибка сервера: неверный пароль");
        Assert.Contains(Field<ListBox>(form, "_log").Items.Cast<string>(), line => line.Contains("Нет соединения (сервер закрыл соединение)"));
        // Six seconds is longer than the retry pause; with nothing pending, the error must have
        // ended the loop.
        Wait(6);
        Assert.False(_server.Pending());
        // Disconnecting after the loop has ended must still set "Отключено".
        Complete(form.DisconnectAsync());
        Assert.Equal("Отключено", Field<Label>(form, "_connectionStatus").Text);
    }

    [Fact]
    public void Connect_WithoutChannel_SavesAndSetsTheStartEntry_ButConnectsNowhere() {
        using MainForm form = NewForm($"{{\"Host\":\"127.0.0.1\",\"TcpPort\":{Port}}}");
        CheckBox startWithWindows = Field<CheckBox>(form, "_startWindows");
        startWithWindows.Checked = true;
        Complete(form.ConnectAsync());
        Assert.Equal("Укажите сервер и канал", Field<Label>(form, "_connectionStatus").Text);
        Assert.Equal($"\"{SelfInstaller.ExePath}\" --startup", StartEntry());
        Assert.Contains("\"StartWithWindows\": true", File.ReadAllText(Path.Combine(UserDataLayout.DataDirectory, "receiver-settings.json")));
        startWithWindows.Checked = false;
        Complete(form.ConnectAsync());
        Assert.Null(StartEntry());
        // Gives any stray connection attempt time to show up as pending.
        Wait(0.5);
        Assert.False(_server.Pending());
    }

    private static MainForm NewForm(string settings) {
        Directory.CreateDirectory(UserDataLayout.DataDirectory);
        File.WriteAllText(Path.Combine(UserDataLayout.DataDirectory, "receiver-settings.json"), settings);
        var form = new MainForm();
        // Forcing the handle creates the window. Creating WinForms controls installs their own
        // synchronization context on the thread, so PumpedContext is set only afterwards.
        _ = form.Handle;
        SynchronizationContext.SetSynchronizationContext(new PumpedContext());
        return form;
    }

    /// <summary>
    /// Every scan carries the same value and suffix; only the id differs.
    /// </summary>
    private static WireMessage Scan(string id) => new() {
        Type = "scan", Id = id, Channel = "kassa", Value = "4600123", Suffix = "\r\n", Source = "console", Timestamp = DateTimeOffset.Now,
    };

    private static T Find<T>(Control root, Func<T, bool> match) => Descendants(root).OfType<T>().First(match);

    /// <summary>
    /// Pre-order walk: each control comes before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    private sealed class Peer(TcpClient client) {
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        /// <summary>
        /// The null-forgiving operator assumes the server side never sees end of stream here.
        /// </summary>
        public async Task<WireMessage> Read() => (await WireProtocol.ReadAsync(client.GetStream(), default))!;

        public Task Send(WireMessage message) => WireProtocol.WriteAsync(client.GetStream(), message, _sendLock, default);
    }
}
