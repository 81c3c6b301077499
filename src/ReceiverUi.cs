/*
 * Builds the receiver's main window and a separate settings dialog around controls and async
 * callbacks that the caller supplies. Apart from the layout, the labels, the show-password box and
 * the buttons, it creates no controls of its own. Build is the only entry point: it styles the
 * window, lays out the main page, then builds the settings form. That order matters because both
 * later steps read the window icon set in the first. The caller keeps ownership of the passed-in
 * controls and their values; this class only restyles, positions and wires them. The settings form
 * is built once and is hidden rather than closed by its own buttons and by the user's close box.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ScanRepeater.Receiver;

// Только визуальный уровень: окно, панели и кнопки.
internal sealed class ReceiverUi
{
    /// <summary>
    /// The caller-supplied main window that this class styles and fills; the main layout ends up
    /// inside it.
    /// </summary>
    readonly Form _form;
    /// <summary>
    /// Null until BuildSettings runs; after that it holds the one settings form that OpenSettings
    /// shows and Show("home") hides.
    /// </summary>
    Form? _settingsForm;
    /// <summary>
    /// Shared palette: the window background is reused by the main layout, the settings form and
    /// its footer so they read as one surface. Accent only borders primary buttons, and Muted only
    /// colours settings row labels.
    /// </summary>
    static readonly Color WindowBack = Color.FromArgb(246, 247, 249);
    static readonly Color Accent = Color.FromArgb(0, 120, 215);
    static readonly Color Text = Color.FromArgb(32, 32, 32);
    static readonly Color Muted = Color.FromArgb(100, 100, 100);
    ReceiverUi(Form form) => _form = form;

    /// <summary>
    /// Connect is handed to BuildSettings as its save action, so the settings Save button runs the
    /// same callback as the main Connect button.
    /// </summary>
    internal static ReceiverUi Build(Form form, TextBox serverHost, NumericUpDown tcpPort, NumericUpDown apiPort, TextBox channel, TextBox clientName, TextBox password, TextBox updateUrl, CheckBox autoUpdates, CheckBox startWindows, CheckBox minimizeTray, CheckBox inputEnabled, Label connectionStatus, Label lastScan, Label dashboardUpdateStatus, Label settingsUpdateStatus, ListBox log, Func<Task> connect, Func<Task> disconnect, Func<Task> checkUpdates)
    {
        var ui = new ReceiverUi(form);
        ui.ConfigureWindow();
        ui.BuildMain(channel, password, connectionStatus, connect, disconnect);
        ui.BuildSettings(serverHost, tcpPort, apiPort, clientName, updateUrl, autoUpdates, startWindows, minimizeTray, inputEnabled, lastScan, settingsUpdateStatus, log, connect, checkUpdates);
        return ui;
    }

    /// <summary>
    /// Only the key matters: "home", matched without regard to case, hides the settings form if one
    /// exists, and any other key leaves both screens as they are.
    /// </summary>
    internal void Show(string key, string title)
    {
        if (key.Equals("home", StringComparison.OrdinalIgnoreCase)) _settingsForm?.Hide();
    }

    void ConfigureWindow()
    {
        _form.Text = "Scan Repeater Receiver";
        _form.StartPosition = FormStartPosition.CenterScreen;
        _form.BackColor = WindowBack;
        _form.Font = new Font("Segoe UI", 10F);
        _form.AutoScaleMode = AutoScaleMode.Dpi;
        _form.FormBorderStyle = FormBorderStyle.FixedSingle;
        _form.MaximizeBox = false;
        _form.ClientSize = new Size(420, 520);
        // The icon is taken from the running executable; if extraction throws, the form keeps its
        // default icon, which BuildMain then reads.
        try { _form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    }

    void BuildMain(TextBox channel, TextBox password, Label status, Func<Task> connect, Func<Task> disconnect)
    {
        // Clearing first means a repeated call replaces the main page instead of stacking a second
        // layout on top.
        _form.Controls.Clear();
        // Eleven single-column rows, all fixed except row 8. The fixed rows sum to 418 px, so with
        // 34 px of vertical padding in a 520 px client area row 8 gets 520 - 34 - 418 = 68 px
        // before DPI scaling. That pushes the buttons and the version line to the bottom.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = WindowBack, Padding = new Padding(24, 16, 24, 18), ColumnCount = 1, RowCount = 11 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));

        var title = new Label { Text = "Получатель", AutoSize = true, Font = new Font("Segoe UI Semibold", 16F), ForeColor = Text, Anchor = AnchorStyles.None, Margin = new Padding(0) };
        root.Controls.Add(title, 0, 0);
        var picture = new PictureBox { Size = new Size(72, 72), SizeMode = PictureBoxSizeMode.Zoom, Anchor = AnchorStyles.None, Margin = new Padding(0) };
        // Falls back to the stock application icon when the window has none; a conversion failure
        // leaves the picture empty.
        try { picture.Image = (_form.Icon ?? SystemIcons.Application).ToBitmap(); } catch { }
        root.Controls.Add(picture, 0, 1);
        var connectionTitle = new Label { Text = "Соединение", AutoSize = true, Font = new Font("Segoe UI Semibold", 13F), ForeColor = Text, Anchor = AnchorStyles.Left, Margin = new Padding(0) };
        root.Controls.Add(connectionTitle, 0, 2);
        // The caller's status label is reshaped to fill its 28 px row with vertically centred
        // text, so long status messages are cut off rather than growing the layout.
        status.AutoSize = false; status.Dock = DockStyle.Fill; status.Font = new Font("Segoe UI Semibold", 9.5F);
        status.TextAlign = ContentAlignment.MiddleLeft; status.Margin = new Padding(0);
        root.Controls.Add(status, 0, 3);
        channel.Width = 260; channel.Font = new Font("Segoe UI", 11F); channel.Margin = new Padding(0);
        root.Controls.Add(FieldRow("Канал:", channel), 0, 4);
        password.Width = 188; password.Font = new Font("Segoe UI", 11F); password.Margin = new Padding(0);
        var passwordRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
        passwordRow.Controls.Add(password);
        var showPassword = new CheckBox { Text = "Показать", AutoSize = true, Margin = new Padding(10, 4, 0, 0), Font = new Font("Segoe UI", 9F) };
        // The box starts unchecked and this handler only runs on a change, so the initial masking
        // is whatever the caller set. After the first toggle, checked means the password is shown
        // as plain text.
        showPassword.CheckedChanged += (_, _) => password.UseSystemPasswordChar = !showPassword.Checked;
        passwordRow.Controls.Add(showPassword);
        root.Controls.Add(FieldRow("Пароль:", passwordRow), 0, 5);
        // The 82 px left margin matches the label column in FieldRow, so the buttons line up under
        // the input fields.
        var connectButton = PrimaryButton("Подключить"); connectButton.Dock = DockStyle.Fill; connectButton.Margin = new Padding(82, 6, 0, 5);
        // The button stays disabled for the whole await, so a second click cannot start an
        // overlapping connect. The finally re-enables it even when connect throws; the exception
        // itself is not caught here.
        connectButton.Click += async (_, _) => { connectButton.Enabled = false; try { await connect(); } finally { connectButton.Enabled = true; } };
        root.Controls.Add(connectButton, 0, 6);
        var disconnectButton = new Button { Text = "Разъединить", AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent, ForeColor = Text, Cursor = Cursors.Hand, Anchor = AnchorStyles.Top, Margin = new Padding(82, 0, 0, 0), Font = new Font("Segoe UI", 9.5F) };
        disconnectButton.FlatAppearance.BorderSize = 0;
        disconnectButton.Click += async (_, _) => await disconnect();
        root.Controls.Add(disconnectButton, 0, 7);
        // Empty filler that takes the percent row, keeping the rows below it anchored to the
        // bottom.
        root.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 8);
        var buttonGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
        buttonGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); buttonGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var settingsButton = SecondaryButton("Настройки"); settingsButton.Width = 120; settingsButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        settingsButton.Click += (_, _) => OpenSettings();
        var closeButton = SecondaryButton("Закрыть"); closeButton.Width = 100; closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // Close hides the window through HideToTray rather than closing it, so the window's
        // FormClosing handlers do not run.
        closeButton.Click += (_, _) => HideToTray();
        buttonGrid.Controls.Add(settingsButton, 0, 0); buttonGrid.Controls.Add(closeButton, 1, 0);
        root.Controls.Add(buttonGrid, 0, 9);
        root.Controls.Add(new Label { Text = $"Scan Repeater Receiver  •  v{UpdateManager.CurrentVersion}", AutoSize = true, ForeColor = Color.FromArgb(145, 145, 145), Font = new Font("Segoe UI", 8F), Anchor = AnchorStyles.None, Margin = new Padding(0) }, 0, 10);
        _form.Controls.Add(root);
    }

    void HideToTray()
    {
        try
        {
            // Looks up a non-public instance field named _trayIcon on the form's runtime type.
            // Only if it holds a NotifyIcon is that icon made visible; a missing field or any
            // reflection exception is ignored.
            if (_form.GetType().GetField("_trayIcon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_form) is NotifyIcon icon) icon.Visible = true;
        }
        catch { }
        // Hiding happens whether or not the tray icon lookup succeeded.
        _form.Hide();
    }

    void BuildSettings(TextBox serverHost, NumericUpDown tcpPort, NumericUpDown apiPort, TextBox clientName, TextBox updateUrl, CheckBox autoUpdates, CheckBox startWindows, CheckBox minimizeTray, CheckBox inputEnabled, Label lastScan, Label updateStatus, ListBox log, Func<Task> save, Func<Task> checkUpdates)
    {
        // Kept out of the taskbar and centred on its owner, which OpenSettings passes as the main
        // window.
        var settings = new Form { Text = "Настройки — Scan Repeater Receiver", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(720, 540), MinimumSize = new Size(680, 500), Font = new Font("Segoe UI", 10F), BackColor = WindowBack, ShowInTaskbar = false, MaximizeBox = false };
        try { settings.Icon = _form.Icon; } catch { }
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 6) };
        tabs.TabPages.Add(ConnectionTab(serverHost, tcpPort, apiPort, clientName));
        tabs.TabPages.Add(BehaviorTab(startWindows, minimizeTray, autoUpdates, inputEnabled, lastScan));
        tabs.TabPages.Add(UpdatesTab(updateUrl, updateStatus, checkUpdates));
        tabs.TabPages.Add(LogTab(log));
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(12, 10, 12, 8), BackColor = WindowBack };
        var saveButton = PrimaryButton("Сохранить"); saveButton.Width = 130; saveButton.Dock = DockStyle.Right;
        // The dialog is hidden only when the save callback finishes without throwing. On failure
        // it stays open, with the button re-enabled by finally.
        saveButton.Click += async (_, _) => { saveButton.Enabled = false; try { await save(); settings.Hide(); } finally { saveButton.Enabled = true; } };
        var closeButton = SecondaryButton("Закрыть"); closeButton.Width = 110; closeButton.Dock = DockStyle.Right;
        closeButton.Click += (_, _) => settings.Hide();
        // Both buttons dock right, and the later-added Close button is docked first, so it sits at
        // the far right with Save to its left.
        footer.Controls.Add(saveButton); footer.Controls.Add(closeButton);
        // Tabs are added before the footer, so the bottom-docked footer claims its 58 px first and
        // the filled tab control takes what is left.
        settings.Controls.Add(tabs); settings.Controls.Add(footer);
        // A close by the user becomes a hide, so the form and the caller's controls inside it
        // remain for the next OpenSettings. Closes for any other reason go through.
        settings.FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; settings.Hide(); } };
        _settingsForm = settings;
    }
    // Mono leaves the owner disabled when a modal dialog ends by Hide, so it is enabled again here.
    void OpenSettings() { if (_settingsForm is not null) { _settingsForm.ShowDialog(_form); _form.Enabled = true; } }

    static TabPage ConnectionTab(TextBox host, NumericUpDown tcp, NumericUpDown api, TextBox name)
    {
        var tab = Tab("Подключение"); var table = SettingsTable();
        AddRow(table, "Сервер", host); AddRow(table, "TCP порт", tcp); AddRow(table, "HTTP API порт", api); AddRow(table, "Имя Receiver", name);
        tab.Controls.Add(table); return tab;
    }
    static TabPage BehaviorTab(CheckBox startup, CheckBox tray, CheckBox autoUpdates, CheckBox input, Label lastScan)
    {
        // Stacks the caller's checkboxes top to bottom in the order startup, tray, input,
        // auto-updates, which differs from the parameter order.
        var tab = Tab("Поведение"); var checks = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        // A 12 px bottom margin on each box gives even spacing in the stacked list.
        startup.Margin = new Padding(0, 0, 0, 12); tray.Margin = new Padding(0, 0, 0, 12); input.Margin = new Padding(0, 0, 0, 12); autoUpdates.Margin = new Padding(0, 0, 0, 12);
        checks.Controls.Add(startup); checks.Controls.Add(tray); checks.Controls.Add(input); checks.Controls.Add(autoUpdates);
        var table = SettingsTable(); AddRow(table, "Параметры", checks); AddRow(table, "Последний код", lastScan); tab.Controls.Add(table); return tab;
    }
    static TabPage UpdatesTab(TextBox url, Label status, Func<Task> checkUpdates)
    {
        var tab = Tab("Обновления"); var table = SettingsTable();
        // This width survives AddRow, which only resets the anchor and margin.
        url.Width = 480; AddRow(table, "Manifest URL", url); AddRow(table, "Версия", status);
        // The empty label leaves the left column blank so the button lines up under the fields.
        var check = SecondaryButton("Проверить обновления"); check.Click += async (_, _) => await checkUpdates(); AddRow(table, "", check);
        tab.Controls.Add(table); return tab;
    }
    static TabPage LogTab(ListBox log)
    {
        var tab = Tab("Журнал"); var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        // Clearing only empties the list's items and touches nothing else.
        var clear = SecondaryButton("Очистить"); clear.Dock = DockStyle.Top; clear.Height = 34; clear.Click += (_, _) => log.Items.Clear();
        log.Dock = DockStyle.Fill; log.Font = new Font("Consolas", 9F);
        // The list is added before the button, so the top-docked button is placed first and the
        // filled list takes the space below it.
        panel.Controls.Add(log); panel.Controls.Add(clear); tab.Controls.Add(panel); return tab;
    }
    static TabPage Tab(string text) => new(text) { BackColor = Color.White, Padding = new Padding(8) };
    static TableLayoutPanel SettingsTable()
    {
        // Docked to the top and auto-sized, so its height follows its rows; AddRows growth lets
        // AddRow append rows past the initial count.
        var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(20), ColumnCount = 2, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); return t;
    }
    static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // RowCount++ yields the old count as the new row index: on a fresh table the first call
        // gets row 0 and leaves RowCount at 1.
        var row = table.RowCount++; table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Muted, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 12, 16) }, 0, row);
        // Anchor and margin set by the caller on this control are overwritten, while width and
        // font are kept.
        control.Anchor = AnchorStyles.Left; control.Margin = new Padding(0, 2, 0, 12); table.Controls.Add(control, 1, row);
    }
    static Control FieldRow(string label, Control field)
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
        // The fixed 82 px label column is the width that BuildMain's 82 px button margins align
        // to.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(new Label { Text = label, AutoSize = true, Font = new Font("Segoe UI Semibold", 10F), ForeColor = Text, Anchor = AnchorStyles.Left, Margin = new Padding(0) }, 0, 0);
        field.Anchor = AnchorStyles.Left; row.Controls.Add(field, 1, 0); return row;
    }
    /// <summary>
    /// The FlatAppearance initializer sets properties on the button's existing appearance object.
    /// Primary buttons differ from secondary ones by a 2 px accent border, a 36 px height and a
    /// larger semibold font.
    /// </summary>
    static Button PrimaryButton(string text) => new() { Text = text, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Text, Font = new Font("Segoe UI Semibold", 11F), Cursor = Cursors.Hand, FlatAppearance = { BorderColor = Accent, BorderSize = 2 } };
    static Button SecondaryButton(string text) => new() { Text = text, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Text, Cursor = Cursors.Hand, FlatAppearance = { BorderColor = Color.FromArgb(205, 205, 205), BorderSize = 1 } };
}
