/*
 * Watches the user's Downloads folder and its subfolders, and hands new, changed or renamed files
 * to the scan coordinator after a short settle delay. Start replaces any existing watcher. It does
 * nothing when the download guard setting is off or the folder is missing. A case-insensitive
 * pending set collapses bursts of events for one path into a single delayed scan. The path is
 * released once that scan finishes or is skipped.
 */
using System.IO;

namespace VelvoLor.Services;

/// <summary>Watches Downloads folder and scans new files automatically.</summary>
public sealed class DownloadWatcherService : IDisposable
{
    private FileSystemWatcher? _watcher;
    private readonly ScanCoordinator _scanner;
    private readonly AppSettings _settings;
    private readonly NotificationService _notify;
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);

    public DownloadWatcherService(ScanCoordinator scanner, AppSettings settings,
        NotificationService notify)
    {
        _scanner = scanner;
        _settings = settings;
        _notify = notify;
    }

    public void Start()
    {
        Stop();
        if (!_settings.DownloadGuard)
            return;

        var downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (!Directory.Exists(downloads))
            return;

        _watcher = new FileSystemWatcher(downloads)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true,
        };
        _watcher.Created += OnFileEvent;
        // Renamed reports the new path, so a file renamed into place is scanned under its final
        // name.
        _watcher.Renamed += (_, e) => OnPath(e.FullPath);
        _watcher.Changed += OnFileEvent;
    }

    public void Stop()
    {
        if (_watcher is null)
            return;
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        _watcher = null;
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        OnPath(e.FullPath);
    }

    private void OnPath(string path)
    {
        if (Directory.Exists(path))
            return;
        if (!IsScannable(path))
            return;

        lock (_pending)
        {
            // Add returns false while a scan for this path is queued or running, so repeated
            // Changed events during a write start no extra scans.
            if (!_pending.Add(path))
                return;
        }

        _ = Task.Run(async () =>
        {
            // The 2-second wait lets writes settle. A file deleted during the wait is dropped
            // without scanning.
            await Task.Delay(2000);
            try
            {
                if (!File.Exists(path))
                    return;
                await _scanner.ScanSingleFileAsync(path, queueAlert: false);
            }
            finally
            {
                // Removing the path in finally means a scan that throws does not block later
                // events for that path.
                lock (_pending) { _pending.Remove(path); }
            }
        });
    }

    /// <summary>
    /// Files with no extension pass. Otherwise the extension, dot included, must be at most 6
    /// characters: ".exe" (4) passes, ".crdownload" (11) does not.
    /// </summary>
    private static bool IsScannable(string path)
    {
        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
            return true;
        return ext.Length <= 6;
    }

    public void Dispose() => Stop();
}
