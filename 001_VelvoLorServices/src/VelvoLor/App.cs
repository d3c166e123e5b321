using System.IO;
using System.Windows;
using VelvoLor.Services;
using VelvoLor.Services.Vpn;

namespace VelvoLor;

/// <summary>
/// The app's start: one instance at a time; the services are created and started on startup and
/// disposed on exit. It opens no window.
/// </summary>
public sealed class App : Application
{
    private ScanCoordinator? _scanner;
    private DownloadWatcherService? _downloadWatcher;
    private BehaviorMonitorService? _behaviorMonitor;
    private ProcessMonitorService? _processMonitor;
    private ScheduleService? _schedule;

    [STAThread]
    public static void Main()
    {
        // A second start leaves the running instance alone and exits.
        using var mutex = new Mutex(true, AppBranding.SingleInstanceMutex, out var createdNew);
        if (!createdNew)
            return;
        new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
    }

    /// <summary>Appends a dated entry to crash.log in the app-data folder; never throws.</summary>
    public static void WriteCrashLog(string context, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.AppDataDirectory);
            File.AppendAllText(Path.Combine(AppSettings.AppDataDirectory, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}: {ex}{Environment.NewLine}");
        }
        catch { }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = AppSettings.Load();
        var notify = new NotificationService(Dispatcher);
        _scanner = new ScanCoordinator(settings, notify);

        _downloadWatcher = new DownloadWatcherService(_scanner, settings, notify);
        _behaviorMonitor = new BehaviorMonitorService(_scanner, settings);
        _processMonitor = new ProcessMonitorService(_scanner, settings, notify);
        _schedule = new ScheduleService(_scanner, settings, notify);
        _downloadWatcher.Start();
        _behaviorMonitor.Start();
        _processMonitor.Start();
        _schedule.Start();

        StartupHelper.SetStartWithWindows(settings.StartWithWindows);
        SecurityCenterRegistration.Register();

        _ = RunLoggedAsync("VpnManager.DetectActiveAsync", () => new VpnManager().DetectActiveAsync());
        _ = RunLoggedAsync("BootstrapProtectionAsync", () => _scanner.BootstrapProtectionAsync());
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _schedule?.Dispose();
        _processMonitor?.Dispose();
        _behaviorMonitor?.Dispose();
        _downloadWatcher?.Dispose();
        _scanner?.Dispose();
        base.OnExit(e);
    }

    private static async Task RunLoggedAsync(string context, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            WriteCrashLog(context, ex);
        }
    }
}
