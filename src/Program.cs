/*
 * Starts the receiver: update and install handlers can consume the arguments first, then user data
 * is migrated and a named single-instance guard decides whether this process runs. A second
 * instance only signals the primary and exits.
 */
using ScanRepeater.Common;
using ScanRepeater.Installation;

namespace ScanRepeater.Receiver;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        if (UpdateBootstrap.TryHandle(args)) return;
        if (SelfInstaller.TryHandle(args)) return;
        UserDataLayout.EnsureMigrated();
        using SingleInstanceGuard instance = SingleInstanceGuard.Create("RenreVik.ScanRepeater.Receiver");
        if (!instance.IsPrimary) {
            instance.NotifyPrimary();
            return;
        }
        bool startInTray = args.Any(a => string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase));
        ApplicationConfiguration.Initialize();
        var form = new MainForm();
        // Reading Handle creates the window handle before the runtime starts, even if the form is
        // never shown.
        _ = form.Handle;
        form.StartRuntime();
        instance.StartActivationListener(form, () => {
            if (!form.Visible) form.Show();
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.ShowInTaskbar = true;
            form.BringToFront();
            form.Activate();
        });
        // With --startup the message loop runs on a bare ApplicationContext so the form can stay
        // hidden, and closing the form ends that loop.
        if (startInTray) {
            form.StartInTray();
            var context = new ApplicationContext();
            form.FormClosed += (_, _) => context.ExitThread();
            Application.Run(context);
        } else
            Application.Run(form);
    }
}
