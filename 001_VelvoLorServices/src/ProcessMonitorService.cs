/*
 * Runs a periodic scan of all running processes through the scan coordinator on a timer whose
 * interval comes from settings. Failures are reported as notifications.
 */
using System.Threading;

namespace VelvoLor.Services;

/// <summary>Periodically scans running processes for malware.</summary>
public sealed class ProcessMonitorService : IDisposable
{
    private readonly ScanCoordinator _scanner;
    private readonly AppSettings _settings;
    private readonly NotificationService _notify;
    private Timer? _timer;
    private int _scanning;

    public ProcessMonitorService(ScanCoordinator scanner, AppSettings settings, NotificationService notify)
    {
        _scanner = scanner;
        _settings = settings;
        _notify = notify;
    }

    public void Start()
    {
        Stop();
        // The interval is clamped to 1–240 minutes, so 0 becomes 1 and 500 becomes 240. The first
        // scan waits one full interval.
        var minutes = Math.Clamp(_settings.ProcessScanIntervalMinutes, 1, 240);
        _timer = new Timer(
            _ => _ = RunScanAsync(),
            null,
            TimeSpan.FromMinutes(minutes),
            TimeSpan.FromMinutes(minutes));
    }

    private async Task RunScanAsync()
    {
        if (!_settings.RealTimeProtection)
            return;
        // Atomically moves the flag from 0 to 1. If an earlier scan still runs, this tick is
        // skipped rather than overlapping it.
        if (Interlocked.CompareExchange(ref _scanning, 1, 0) != 0)
            return;
        try
        {
            await _scanner.ScanRunningProcessesAsync();
        }
        catch (Exception ex)
        {
            _notify.Show("Process scan failed", ex.Message, isThreat: true, force: false);
        }
        finally
        {
            // The reset sits in finally so a failed scan does not leave later ticks locked out.
            Interlocked.Exchange(ref _scanning, 0);
        }
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();
}
