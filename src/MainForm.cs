/*
 * A tray-capable window receives barcode scans from a relay server over TCP and types them into
 * whatever window has focus. The constructor loads the JSON settings into the controls.
 * ConnectAsync reads the controls back into a new settings object, saves it, updates the start
 * entry and restarts the connection. One connection loop runs at a time: StartConnection records
 * its cancellation source and task, and StopConnectionAsync cancels that source and awaits the
 * task before a new loop begins. Each scan is checked against ProcessedEventStore, typed only if
 * new, and always acknowledged.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ScanRepeater.Common;
using ScanRepeater.Installation;

namespace ScanRepeater.Receiver;

internal sealed class MainForm : Form {
    /// <summary>
    /// Also fixes the default API port, one above it (5701).
    /// </summary>
    private const int DefaultTcpPort = 5700;
    /// <summary>
    /// Pause between a dropped connection and the next attempt.
    /// </summary>
    private const int RetrySeconds = 5;

    /// <summary>
    /// Only the password box masks its text; ConnectAsync trims every box except this one.
    /// </summary>
    private readonly TextBox _serverHost = new(), _channel = new(), _clientName = new(), _password = new() { UseSystemPasswordChar = true }, _updateUrl = new();
    /// <summary>
    /// Both port boxes accept 1 to 65535.
    /// </summary>
    private readonly NumericUpDown _tcpPort = PortBox(), _apiPort = PortBox();
    private readonly CheckBox _startWindows = NewCheckBox("Запускать вместе с Windows"), _minimizeTray = NewCheckBox("Сворачивать в трей"),
        _inputEnabled = NewCheckBox("Вводить полученные коды"), _autoUpdates = NewCheckBox("Обновлять автоматически");
    /// <summary>
    /// The tests read _connectionStatus, _lastScan and _log by field name, so renaming them breaks
    /// those tests.
    /// </summary>
    private readonly Label _connectionStatus = new() { Text = "Отключено" }, _lastScan = new() { AutoSize = true, Text = "—" },
        _dashboardUpdateStatus = new() { AutoSize = true }, _settingsUpdateStatus = new() { AutoSize = true };
    /// <summary>
    /// One timestamped line for every status, update message and scan.
    /// </summary>
    private readonly ListBox _log = new();
    // ReceiverUi.HideToTray finds the icon by this field name.
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Built in the constructor from the controls and the three callbacks; OpenWindow uses it to
    /// show the "home" page.
    /// </summary>
    private readonly ReceiverUi _ui;
    /// <summary>
    /// Holds the ids already typed; HandleScan checks it before typing and adds to it afterwards.
    /// </summary>
    private readonly ProcessedEventStore _processed = new();
    private readonly string _settingsPath = Path.Combine(UserDataLayout.DataDirectory, "receiver-settings.json");
    /// <summary>
    /// ConnectAsync replaces this object whole, carrying ClientId over so the identity stays the
    /// same across saves.
    /// </summary>
    private ReceiverSettings _settings;
    /// <summary>
    /// Cancellation source of the running loop; null once stopped.
    /// </summary>
    private CancellationTokenSource? _connection;
    /// <summary>
    /// Starts completed, so StopConnectionAsync can await it before any connection exists.
    /// </summary>
    private Task _connectionTask = Task.CompletedTask;

    public MainForm() {
        _settings = LoadSettings();
        _serverHost.Text = _settings.Host;
        _tcpPort.Value = _settings.TcpPort;
        _apiPort.Value = _settings.ApiPort;
        _channel.Text = _settings.Channel;
        _clientName.Text = _settings.ReceiverName;
        _password.Text = _settings.Password;
        _updateUrl.Text = _settings.ManifestUrl;
        _startWindows.Checked = _settings.StartWithWindows;
        _minimizeTray.Checked = _settings.MinimizeToTray;
        _inputEnabled.Checked = _settings.InputEnabled;
        _autoUpdates.Checked = _settings.AutoUpdates;
        // The same three methods back the window's connect, disconnect and update actions.
        _ui = ReceiverUi.Build(this, _serverHost, _tcpPort, _apiPort, _channel, _clientName, _password, _updateUrl, _autoUpdates, _startWindows, _minimizeTray, _inputEnabled,
            _connectionStatus, _lastScan, _dashboardUpdateStatus, _settingsUpdateStatus, _log, ConnectAsync, DisconnectAsync, CheckUpdatesAsync);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => OpenWindow());
        menu.Items.Add("Выход", null, (_, _) => Close());
        // Uses the form's own icon; it stays hidden until the form is minimized to the tray or
        // StartInTray runs.
        _trayIcon = new NotifyIcon { Icon = Icon, Text = "Scan Repeater Receiver", ContextMenuStrip = menu };
        _trayIcon.DoubleClick += (_, _) => OpenWindow();
        // Reads the check box live, not the saved setting, so an unsaved change takes effect at
        // once; otherwise minimizing works as usual.
        Resize += (_, _) => {
            if (WindowState != FormWindowState.Minimized || !_minimizeTray.Checked) return;
            _trayIcon.Visible = true;
            Hide();
        };
        // Disposing the icon with the form removes it from the notification area.
        Disposed += (_, _) => _trayIcon.Dispose();
    }

    /// <summary>
    /// Starts what runs without a window: the connection with the saved settings and, with
    /// automatic updates on, one update check.
    /// </summary>
    internal void StartRuntime() {
        // A connection needs both a host and a channel; see HasServer.
        if (_settings.HasServer()) StartConnection();
        // Not awaited. When a newer build is downloaded, the check ends the process.
        if (_settings.AutoUpdates) _ = CheckUpdatesAsync();
    }

    /// <summary>
    /// The window is never shown, so it has no taskbar button. ShowInTaskbar stays as it is:
    /// changing it recreates the handle, which under Mono maps the window.
    /// </summary>
    internal void StartInTray() {
        _trayIcon.Visible = true;
    }

    /// <summary>
    /// Подключить, and Сохранить in the settings: saves the settings, applies the start entry and
    /// connects anew.
    /// </summary>
    internal async Task ConnectAsync() {
        // Trailing spaces in the password count, because its fingerprint is hashed from the exact
        // text.
        _settings = new ReceiverSettings {
            Host = _serverHost.Text.Trim(), TcpPort = (int)_tcpPort.Value, ApiPort = (int)_apiPort.Value, Channel = _channel.Text.Trim(),
            ReceiverName = _clientName.Text.Trim(), Password = _password.Text, ManifestUrl = _updateUrl.Text.Trim(),
            StartWithWindows = _startWindows.Checked, MinimizeToTray = _minimizeTray.Checked, InputEnabled = _inputEnabled.Checked,
            AutoUpdates = _autoUpdates.Checked, ClientId = _settings.ClientId,
        };
        // The data folder may not exist on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // Saved even when no server is given, so the check boxes persist on their own.
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
        // Applied on every save: true writes the Run entry for the running exe, and false deletes
        // it.
        SelfInstaller.SetStartWithWindows(_settings.StartWithWindows, SelfInstaller.ExePath);
        // The old loop must finish first, or two loops would type the same scans and interleave
        // status messages.
        await StopConnectionAsync();
        // Example: a host with an empty channel saves the settings and the start entry but opens
        // no socket.
        if (!_settings.HasServer()) {
            SetStatus("Укажите сервер и канал");
            return;
        }
        StartConnection();
    }

    /// <summary>
    /// The stopped loop returns without setting a status, so this message is the last one shown.
    /// </summary>
    internal async Task DisconnectAsync() {
        await StopConnectionAsync();
        SetStatus("Отключено");
    }

    /// <summary>
    /// The message goes to both update labels and the log.
    /// </summary>
    internal async Task CheckUpdatesAsync() {
        SetUpdateStatus("Проверка обновлений…");
        (string message, string? downloadedExe) = await UpdateManager.CheckAsync(_updateUrl.Text);
        SetUpdateStatus(message);
        // A downloaded file path means a newer build; StartUpdate receives it and the process
        // exits with code 0.
        if (downloadedExe is null) return;
        UpdateManager.StartUpdate(downloadedExe);
        // Application.Exit does not end Mono's message loop while the settings dialog runs modally.
        _trayIcon.Dispose();
        Environment.Exit(0);
    }

    /// <summary>
    /// A missing file, or one holding JSON null, gives the defaults. Keys absent from the file keep
    /// their defaults, so {"Channel":"x"} yields host localhost, port 5700 and a fresh ClientId.
    /// Only JsonException is caught; file errors propagate.
    /// </summary>
    private ReceiverSettings LoadSettings() {
        try {
            if (File.Exists(_settingsPath)) return JsonSerializer.Deserialize<ReceiverSettings>(File.ReadAllText(_settingsPath)) ?? new ReceiverSettings();
        } catch (JsonException) {
            // A corrupt file starts with the defaults, as ProcessedEventStore does.
        }
        return new ReceiverSettings();
    }

    /// <summary>
    /// Restores a minimized window and brings it forward on the home page.
    /// </summary>
    private void OpenWindow() {
        _ui.Show("home", Text);
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        ShowInTaskbar = true;
        Activate();
    }

    /// <summary>
    /// The loop receives the current _settings object, so a later ConnectAsync does not change the
    /// running loop's host or channel.
    /// </summary>
    private void StartConnection() {
        var cancellation = new CancellationTokenSource();
        _connection = cancellation;
        _connectionTask = RunConnectionAsync(_settings, cancellation.Token);
    }

    /// <summary>
    /// The loop turns cancellation into a plain return, so this await finishes without throwing.
    /// </summary>
    private async Task StopConnectionAsync() {
        _connection?.Cancel();
        _connection = null;
        await _connectionTask;
    }

    /// <summary>
    /// Runs on the UI thread, so scans are typed there. The server's error and Разъединить end it;
    /// a dropped connection is tried again every few seconds.
    /// </summary>
    private async Task RunConnectionAsync(ReceiverSettings settings, CancellationToken token) {
        // One iteration per connection attempt; each attempt gets a new TcpClient.
        while (true) {
            SetStatus($"Подключение к {settings.Host}:{settings.TcpPort}…");
            string failure;
            using (var client = new TcpClient())
            // NetworkStream on net48 ignores the token once a read has started; closing ends it.
            using (token.Register(client.Close)) {
                try {
                    await client.ConnectAsync(settings.Host, settings.TcpPort);
                    NetworkStream stream = client.GetStream();
                    // Passed because WireProtocol.WriteAsync takes a lock; here only this loop
                    // writes to the stream.
                    using var sendLock = new SemaphoreSlim(1, 1);
                    // The password itself is never sent, only its hash.
                    var hello = new WireMessage {
                        Type = "hello", Role = "receiver", KeyFingerprint = Fingerprint(settings.Password), ClientId = settings.ClientId,
                        Name = settings.ReceiverName, Channel = settings.Channel,
                    };
                    await WireProtocol.WriteAsync(stream, hello, sendLock, token);
                    // ReadAsync returns null when the server closes the stream cleanly, which ends
                    // this loop.
                    while (await WireProtocol.ReadAsync(stream, token) is { } message) {
                        // Only the status changes; a scan arriving before the welcome is still
                        // handled.
                        if (message.Type == "welcome") SetStatus("Подключено");
                        // A server error ends the loop with no retry.
                        if (message.Type == "error") {
                            SetStatus($"Ошибка сервера: {message.Error}");
                            return;
                        }
                        // Any other message type is ignored.
                        if (message.Type != "scan") continue;
                        HandleScan(message);
                        // Duplicates skipped in HandleScan are acknowledged too, so the server
                        // receives an ack for every scan id.
                        await WireProtocol.WriteAsync(stream, new WireMessage { Type = "ack", Id = message.Id }, sendLock, token);
                    }
                    // Reached only after a clean close by the server.
                    failure = "сервер закрыл соединение";
                } catch (Exception ex) {
                    // Covers refused connections, broken frames, and the exception raised by the
                    // close on cancellation.
                    failure = ex.Message;
                }
            }
            // When stopped, the retry message is skipped and the caller's status stands.
            if (token.IsCancellationRequested) return;
            SetStatus($"Нет соединения ({failure}), повтор через {RetrySeconds} с");
            try {
                await Task.Delay(RetrySeconds * 1000, token);
            } catch (OperationCanceledException) {
                return;
            }
        }
    }

    /// <summary>
    /// A null id becomes an empty string. The store compares ids ignoring case, so "E-1" counts as
    /// a repeat of "e-1". RulesTests shows it keeps no blank id.
    /// </summary>
    private void HandleScan(WireMessage scan) {
        string id = scan.Id ?? "";
        if (_processed.Contains(id)) {
            Log($"Повтор {id} пропущен: {scan.Value}");
            return;
        }
        // With input off, the scan is still shown, recorded and acknowledged, just not typed. Each
        // part is escaped on its own; for example, value "a+b" with suffix "\r\n" becomes
        // "a{+}b{ENTER}", a single Enter.
        if (_inputEnabled.Checked) SendKeys.SendWait(ToSendKeys(scan.Value) + ToSendKeys(scan.Suffix));
        // A missing timestamp falls back to the receive time, shown in local time.
        _lastScan.Text = $"{scan.Value} ({scan.Source}, {(scan.Timestamp ?? DateTimeOffset.Now).LocalDateTime:HH:mm:ss})";
        // Recorded only after typing. If SendWait throws, the exception reaches the loop's catch,
        // no ack is sent, and the connection is retried.
        _processed.Add(id);
        Log($"Код {scan.Value} от {scan.Source}");
    }

    /// <summary>
    /// SendKeys reads + ^ % ~ ( ) { } [ ] as commands, so they go in braces; a line break is
    /// typed as Enter and a tab as Tab.
    /// </summary>
    private static string ToSendKeys(string? text) =>
        string.Concat((text ?? "").Replace("\r\n", "\n").Select(c => c switch {
            '\r' or '\n' => "{ENTER}",
            '\t' => "{TAB}",
            _ when "+^%~(){}[]".IndexOf(c) >= 0 => "{" + c + "}",
            _ => c.ToString(),
        }));

    /// <summary>
    /// Produces 64 lowercase hex digits of SHA-256 over the UTF-8 password; an empty password still
    /// yields a fingerprint.
    /// </summary>
    private static string Fingerprint(string password) {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));
    }

    private void SetStatus(string text) {
        _connectionStatus.Text = text;
        Log(text);
    }

    private void SetUpdateStatus(string text) {
        _dashboardUpdateStatus.Text = _settingsUpdateStatus.Text = text;
        Log(text);
    }

    private void Log(string text) => _log.Items.Add($"{DateTime.Now:HH:mm:ss}  {text}");

    private static NumericUpDown PortBox() => new() { Minimum = 1, Maximum = 65535, Width = 100 };

    private static CheckBox NewCheckBox(string text) => new() { Text = text, AutoSize = true };

    /// <summary>
    /// Property names are the JSON keys of receiver-settings.json.
    /// </summary>
    private sealed class ReceiverSettings {
        public string Host { get; set; } = "localhost";
        public int TcpPort { get; set; } = DefaultTcpPort;
        public int ApiPort { get; set; } = DefaultTcpPort + 1;
        public string Channel { get; set; } = "";
        public string ReceiverName { get; set; } = Environment.MachineName;
        public string Password { get; set; } = "";
        public string ManifestUrl { get; set; } = "";
        public bool StartWithWindows { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool InputEnabled { get; set; } = true;
        public bool AutoUpdates { get; set; }
        /// <summary>
        /// A new GUID is made on every construction, so a file without a ClientId gets a fresh one
        /// on each load until ConnectAsync saves one.
        /// </summary>
        public string ClientId { get; set; } = Guid.NewGuid().ToString();

        public bool HasServer() => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(Channel);
    }
}
