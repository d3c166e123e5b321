using VelvoLor;
using PersonalAV.Core.Scanning;

namespace VelvoLor.Services;

public sealed class ScheduleService : IDisposable
{
    private readonly ScanCoordinator _scanner;
    private readonly AppSettings _settings;
    private readonly NotificationService _notify;
    private System.Threading.Timer? _timer;
    private DateTime _lastScanRun = DateTime.MinValue;
    private DateTime _lastDefinitionRun = DateTime.MinValue;

    public ScheduleService(ScanCoordinator scanner, AppSettings settings, NotificationService notify)
    {
        _scanner = scanner;
        _settings = settings;
        _notify = notify;
    }

    public void Start()
    {
        _timer?.Dispose();
        // Ticks every minute; each check below fires only in the matching minute, so a delayed
        // tick can miss its window for that day.
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// async void, because the timer callback cannot await; an exception from a definition update
    /// is not caught here.
    /// </summary>
    private async void Tick()
    {
        var now = DateTime.Now;
        await MaybeUpdateDefinitionsAsync(now);
        await MaybeRunScheduledScanAsync(now);
    }

    private async Task MaybeUpdateDefinitionsAsync(DateTime now)
    {
        if (!_settings.AutoUpdateDefinitions)
            return;

        if (now.Hour != _settings.DefinitionUpdateHour || now.Minute != 0)
            return;
        // One run per calendar day even if several ticks land in the matching minute.
        if (_lastDefinitionRun.Date == now.Date)
            return;

        // Marked before the update so a failed update is not retried until the next day.
        _lastDefinitionRun = now;
        var (ok, message) = await ClamDatabaseInfo.UpdateDefinitionsAsync();
        if (ok)
        {
            _settings.LastDefinitionUpdate = now.ToString("g");
            _settings.Save();
        }

        _notify.Show(ok ? "Definitions updated" : "Definition update failed", message, isThreat: !ok);
    }

    private async Task MaybeRunScheduledScanAsync(DateTime now)
    {
        if (!_settings.ScheduleEnabled)
            return;
        if (now.Hour != _settings.ScheduleHour || now.Minute != _settings.ScheduleMinute)
            return;
        if (_lastScanRun.Date == now.Date)
            return;

        // Set before scanning so a scan still running at the next tick is not started again.
        _lastScanRun = now;
        _notify.Show("Scheduled scan", "IronShield is running your nightly scan.");
        try
        {
            await _scanner.ScanPathsAsync(ScanCoordinator.QuickScanRoots(), notifyOnComplete: true, showProgressInUi: false);
            _settings.LastQuickScan = DateTime.Now.ToString("g");
            _settings.Save();
        }
        catch (Exception ex)
        {
            // A failed scan is shown; the day stays marked, so it is not retried until tomorrow.
            _notify.Show("Scheduled scan failed", ex.Message, isThreat: true);
        }
    }

    public void Dispose() => _timer?.Dispose();
}
