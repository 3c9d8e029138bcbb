using MusterServer.Core;

namespace MusterServerClient;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // An empty variable is treated the same as an unset one.
        var dataDir = Environment.GetEnvironmentVariable("MUSTER_DATA_DIR") ?? "";
        if (dataDir.Length == 0)
            dataDir = StorePaths.DataRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        Directory.CreateDirectory(dataDir);
        var storeFile = StorePaths.StoreFile(dataDir);
        // Same mechanism as the service: one server per package on this PC.
        using var instance = new Mutex(true, StorePaths.MutexName(storeFile), out var first);
        if (!first)
        {
            // Second launch: hand the window to the running instance, not a
            // second window.
            try
            {
                using var show = EventWaitHandle.OpenExisting(StorePaths.ShowEventName(storeFile));
                show.Set();
            }
            catch { /* the running instance is gone; exit */ }
            return;
        }
        // AutoReset means each Set from a later launch wakes the registered wait exactly once.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset,
            StorePaths.ShowEventName(storeFile));
        ServerHost host;
        try
        {
            host = new ServerHost(dataDir);
            host.EnsureFirstRun();
            host.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show("The Muster server could not be started and nothing was changed.\n\n" + ex.Message,
                "CyvoRo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        using var splash = new SplashForm();
        splash.Show();
        // The splash is a wait for the page, not an entrance.
        var splashTimer = new System.Windows.Forms.Timer { Interval = 2600 };
        splashTimer.Tick += (_, _) =>
        {
            splashTimer.Stop();
            splash.Hide();
            var main = new MainForm(host, showEvent);
            main.FormClosed += (_, _) => Application.Exit();
            main.Show();
        };
        splashTimer.Start();
        // No main form is given here, so the loop ends only through Application.Exit, which the
        // FormClosed handler calls.
        Application.Run();
        host.Dispose();
    }
}
