using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace LantaTix;

/// <summary>
/// Starts LORVAREL Backup: with its splash and window, in the tray only (--minimized), without any
/// window to run every backup once (--run, --full), or to take screenshots (--screenshots FOLDER).
/// </summary>
public partial class App : Application
{
    private BackupService? _service;
    private MainWindow? _main;
    private Tray? _tray;

    public static string VersionText =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        _service = new BackupService();

        // The exit code is RunHeadless's result: 0 all well, 1 with skips, 2 failed or cancelled.
        if (args.Contains("--run"))
        {
            Shutdown(_service.RunHeadless(_service.Jobs, args.Contains("--full")));
            return;
        }

        _main = new MainWindow(_service);

        int shots = Array.IndexOf(args, "--screenshots");
        if (shots >= 0 && shots + 1 < args.Length)
        {
            Screenshots.Take(_main, _service, args[shots + 1], ExitApp);
            return;
        }

        _tray = new Tray(_service, ShowMain, ExitApp);
        _main.HiddenToTray += _tray.ShowTrayHint;

        // Checked once now, so a run missed while the PC was off starts at once, and then every
        // half minute.
        _service.CheckSchedules();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) => _service.CheckSchedules();
        timer.Start();

        if (args.Contains("--minimized")) return;
        var splash = new SplashWindow();
        splash.Closed += (_, _) => ShowMain();
        splash.Show();
    }

    private void ShowMain()
    {
        if (_main is null) return;
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    /// <summary>Really closes the window, stops running and queued backups, removes the tray icon
    /// and ends the program.</summary>
    public void ExitApp()
    {
        if (_main is not null) _main.ReallyClose = true;
        _service?.CancelAll();
        _tray?.Dispose();
        _tray = null;
        Shutdown();
    }
}
