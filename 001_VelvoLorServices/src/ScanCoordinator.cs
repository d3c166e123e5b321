using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using PersonalAV.Core.Engine;
using PersonalAV.Core.Models;
using PersonalAV.Core.Scanning;

namespace VelvoLor.Services;

public sealed class ScanCoordinator : IDisposable
{
    private readonly PersonalAvEngine _engine;
    private readonly AppSettings _settings;
    private readonly NotificationService _notify;
    private readonly QuarantineService _quarantine = new();
    private readonly ScanCache _cache = new();
    private readonly ConcurrentDictionary<string, string> _hashToPath =
        new(StringComparer.OrdinalIgnoreCase);

    public event Action<int, int, string>? ProgressChanged;
    public event Action? ScanCompleted;
    public event Action<ThreatLogEntry>? ThreatFound;

    public ScanCoordinator(AppSettings settings, NotificationService notify)
    {
        _settings = settings;
        _notify = notify;
        var apiKeys = PersonalAV.Core.Config.ApiKeyStore.Load();
        _engine = new PersonalAvEngine(apiKeys, applyCuredTrustlists: true);
        _engine.Dispatcher.CheckCompleted += OnCloudResult;
    }

    public bool ClamAvailable => _engine.Clam.Available;

    /// <summary>Hash and scan all currently running executables.</summary>
    public async Task<int> ScanRunningProcessesAsync(CancellationToken ct = default)
    {
        var paths = CollectRunningExecutablePaths();
        var scanned = 0;
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            if (!ShouldScanFile(path)) continue;
            scanned++;
            await ScanSingleFileAsync(path, quiet: true, ct);
        }

        return scanned;
    }

    /// <summary>Startup behavior: running processes + Downloads/Desktop/Temp.</summary>
    public async Task BootstrapProtectionAsync(CancellationToken ct = default)
    {
        if (_settings.ScanProcessesOnStartup)
            await ScanRunningProcessesAsync(ct);

        // The folder sweep needs both real-time protection and scan-on-startup; the process scan
        // above depends only on its own setting.
        if (!_settings.RealTimeProtection || !_settings.ScanOnStartup)
            return;

        var roots = QuickScanRoots();
        if (roots.Count == 0)
            return;

        await ScanPathsAsync(roots, ct, notifyOnComplete: false, showProgressInUi: false);
    }

    public async Task ScanPathsAsync(
        IEnumerable<string> roots,
        CancellationToken ct = default,
        bool notifyOnComplete = true,
        bool showProgressInUi = true)
    {
        var scanned = 0;
        var threats = 0;

        foreach (var file in EnumerateScannableFiles(roots))
        {
            ct.ThrowIfCancellationRequested();
            scanned++;

            if (showProgressInUi)
                ProgressChanged?.Invoke(scanned, 0, file);

            try
            {
                var decision = await Task.Run(() => ScanFileTracked(file, _settings.CloudChecks), ct);
                _settings.FilesScanned++;

                // Either the engine's quarantine action or a malicious local verdict counts as a
                // threat.
                if (decision.Action == "quarantine" || decision.Local.Verdict == Verdict.Malicious)
                {
                    threats += await HandleThreatAsync(file, decision.Local.Detail, "ClamAV");
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (PathTooLongException) { }
            catch (IOException) { }
            catch (OperationCanceledException) { throw; }
        }

        // Settings are saved once at the end rather than per file, since FilesScanned changes on
        // every iteration.
        ScanCompleted?.Invoke();
        _settings.Save();

        if (notifyOnComplete)
        {
            _notify.Show(
                "Scan complete",
                threats == 0
                    ? $"Scanned {scanned:N0} files. No detections."
                    : $"Scanned {scanned:N0} files. {threats} flagged for review (nothing removed).");
        }
    }

    public async Task<bool> ScanSingleFileAsync(
        string path,
        bool quiet = false,
        CancellationToken ct = default,
        bool queueAlert = false)
    {
        if (!File.Exists(path) || !ShouldScanFile(path))
            return false;

        if (!quiet)
            ProgressChanged?.Invoke(1, 1, path);

        var decision = await Task.Run(() => ScanFileTracked(path, _settings.CloudChecks), ct);
        _settings.FilesScanned++;
        _settings.Save();

        if (decision.Local.Verdict == Verdict.Malicious || decision.Action == "quarantine")
        {
            await HandleThreatAsync(path, decision.Local.Detail, "Real-time");
            // A scan that queues an alert also shows a threat notification: clamscan's line, which
            // names the file.
            if (queueAlert)
                _notify.Show("Threat detected", decision.Local.Detail, isThreat: true);
            return true;
        }

        return false;
    }


    private ScanDecision ScanFileTracked(string path, bool forceCloud)
    {
        if (_cache.TryGetFreshClean(path, out var hash))
        {
            // Cloud verdicts arrive by SHA-256 on another path, so each scanned hash is mapped
            // back to its file here; the cached hash is re-registered even when the engine is
            // skipped.
            _hashToPath[hash] = path;
            return new ScanDecision(
                path,
                new LocalScanResult(path, Verdict.Clean, null, "Cached clean"),
                null,
                "",
                "allow");
        }

        // The hash is recorded before the engine call so a cloud result raised during ScanFile can
        // still find its path.
        if (forceCloud && File.Exists(path))
        {
            try
            {
                var sha = CloudDispatcher.HashFile(path);
                _hashToPath[sha] = path;
            }
            catch { }
        }

        var decision = _engine.ScanFile(path, forceCloud);
        // Only Clean or Trusted local verdicts are cached, so anything unknown or suspicious is
        // rescanned next time.
        var definitive = decision.Local.Verdict is Verdict.Clean or Verdict.Trusted;
        if (definitive && File.Exists(path))
        {
            try
            {
                var sha = CloudDispatcher.HashFile(path);
                _cache.RememberClean(path, sha);
            }
            catch { }
        }

        return decision;
    }

    private void OnCloudResult(CloudCheckResult result)
    {
        if (result.Verdict != Verdict.Malicious)
            return;

        // Hashes the dispatcher marks as ignorable never raise a detection, even when a provider
        // calls them malicious.
        if (result.IndicatorType == IndicatorType.FileHash && CloudDispatcher.IsIgnorableHash(result.Value))
            return;

        try
        {
            // Cloud results can arrive off the UI thread, so handling is marshalled to the WPF
            // dispatcher; with no Application the whole handler is skipped.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                try
                {
                    string? path = null;
                    if (result.IndicatorType == IndicatorType.FileHash)
                        _hashToPath.TryGetValue(result.Value, out path);

                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        // Fire-and-forget: quarantine failures are reported through a notification
                        // inside QuarantineNowAsync rather than to this caller.
                        _ = HandleThreatAsync(path, result.ProviderId + ": " + result.Detail, result.ProviderId);
                        return;
                    }

                    // IP/domain or hash with no local path.
                    var displayPath = string.IsNullOrWhiteSpace(result.Value) ? result.Detail : result.Value;
                    var entry = new ThreatLogEntry(
                        DateTime.Now,
                        displayPath,
                        result.Detail,
                        "flagged",
                        result.ProviderId);
                    // TryAdd returning false means the entry was a duplicate, so no second
                    // ThreatFound event is raised.
                    if (!ThreatLog.TryAdd(entry))
                        return;
                    ThreatFound?.Invoke(entry);
                }
                catch (Exception ex)
                {
                    App.WriteCrashLog("OnCloudResult.UI", ex);
                }
            });
        }
        catch (Exception ex)
        {
            App.WriteCrashLog("OnCloudResult", ex);
        }
    }

    /// <summary>
    /// Returns 1 when a new detection is logged or quarantined and 0 for a duplicate or a failed
    /// quarantine, so callers can sum it into a threat count.
    /// </summary>
    private Task<int> HandleThreatAsync(string path, string detail, string source)
    {
        if (_settings.AutoQuarantine)
            return QuarantineNowAsync(path, detail, source);

        var entry = new ThreatLogEntry(DateTime.Now, path, detail, "flagged", source);
        if (!ThreatLog.TryAdd(entry))
            return Task.FromResult(0);
        ThreatFound?.Invoke(entry);
        return Task.FromResult(1);
    }

    public Task<int> QuarantineApprovedAsync(string path, string detail, string source) =>
        QuarantineNowAsync(path, detail, source);

    private Task<int> QuarantineNowAsync(string path, string detail, string source)
    {
        try
        {
            if (!File.Exists(path))
                return Task.FromResult(0);
            _quarantine.QuarantineFile(path, detail);
            _settings.ThreatsBlocked++;
            _settings.Save();
            var entry = new ThreatLogEntry(DateTime.Now, path, detail, "quarantined", source);
            // Quarantine entries bypass dedup so a file flagged earlier is still logged once it is
            // actually moved.
            ThreatLog.TryAdd(entry, bypassDedup: true);
            ThreatFound?.Invoke(entry);
            return Task.FromResult(1);
        }
        catch (Exception ex)
        {
            _notify.Show("Quarantine failed", ex.Message, isThreat: true);
            return Task.FromResult(0);
        }
    }

    public void DismissDetection(string path, string threat, string source) =>
        ThreatLog.TryAdd(
            new ThreatLogEntry(DateTime.Now, path, threat, "dismissed", source),
            bypassDedup: true);

    private static IReadOnlyList<string> CollectRunningExecutablePaths()
    {
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string? fileName;
                try
                {
                    // MainModule throws for protected or other-bitness processes; those are
                    // skipped rather than failing the whole list.
                    fileName = process.MainModule?.FileName;
                }
                catch
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
                    continue;

                unique.Add(fileName);
            }
        }

        return unique.ToList();
    }

    private bool ShouldScanFile(string file)
    {
        foreach (var excluded in _settings.ExcludedPaths)
        {
            // Exclusions are plain prefix matches, so an entry without a trailing separator also
            // excludes sibling paths that share the prefix.
            if (!string.IsNullOrWhiteSpace(excluded) && file.StartsWith(excluded.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // A limit of zero or less disables the size check.
        if (_settings.MaxScanFileSizeMb <= 0)
            return true;

        try
        {
            var info = new FileInfo(file);
            // Sizes are compared in fractional megabytes, e.g. 10,485,761 bytes is about 10.000001
            // MB and fails a 10 MB limit.
            var mb = info.Length / 1024.0 / 1024.0;
            return mb <= _settings.MaxScanFileSizeMb;
        }
        catch
        {
            // Files whose size cannot be read are not scanned.
            return false;
        }
    }

    private IEnumerable<string> EnumerateScannableFiles(IEnumerable<string> roots)
    {
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys", ".scr", ".bat", ".cmd", ".ps1", ".vbs", ".js",
            ".msi", ".jar", ".com", ".zip", ".rar", ".7z", ".iso", ".dmg", ".apk"
        };

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            foreach (var file in SafeDirectoryWalker.EnumerateFiles(root))
            {
                // Roots may overlap, so each path is yielded at most once across all roots.
                if (!seen.Add(file))
                    continue;
                if (!ShouldScanFile(file))
                    continue;

                var ext = Path.GetExtension(file);
                // Only files with a listed extension are scanned.
                if (extensions.Contains(ext))
                    yield return file;
            }
        }
    }

    public static IReadOnlyList<string> QuickScanRoots()
    {
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roots = new[]
        {
            Path.Combine(user, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Path.Combine(user, "AppData", "Local", "Temp"),
        };
        return roots.Where(Directory.Exists).Distinct().ToList();
    }

    public static IReadOnlyList<string> FullScanRoots()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The system drive root is excluded from the fixed-drive loop below because its folders
        // are added individually.
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)!;

        foreach (var special in new[]
                 {
                     Environment.SpecialFolder.UserProfile,
                     Environment.SpecialFolder.CommonDocuments,
                     Environment.SpecialFolder.CommonApplicationData,
                     Environment.SpecialFolder.ProgramFiles,
                     Environment.SpecialFolder.ProgramFilesX86,
                 })
        {
            AddRoot(roots, Environment.GetFolderPath(special));
        }

        var publicRoot = Path.Combine(systemDrive, "Users", "Public");
        AddRoot(roots, publicRoot);

        var windowsTemp = Path.Combine(systemDrive, "Windows", "Temp");
        AddRoot(roots, windowsTemp);

        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
        {
            var letter = drive.RootDirectory.FullName;
            if (letter.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
                continue;
            AddRoot(roots, letter);
        }

        return PruneNestedRoots(roots);
    }

    private static IReadOnlyList<string> PruneNestedRoots(HashSet<string> roots)
    {
        // Shorter paths come first so a parent is always kept before any of its children are
        // tested.
        var sorted = roots.OrderBy(r => r.Length).ToList();
        var kept = new List<string>();
        foreach (var candidate in sorted)
        {
            var nested = kept.Any(parent =>
                candidate.Length > parent.Length &&
                candidate.StartsWith(parent.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
            if (!nested)
                kept.Add(candidate);
        }

        return kept;
    }

    private static void AddRoot(HashSet<string> roots, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return;
        // Full paths are normalized so the case-insensitive set and prefix pruning compare like
        // forms.
        roots.Add(Path.GetFullPath(path));
    }

    public void Dispose() => _engine.Dispose();
}
