using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace VelvoLor.Services;

/// <summary>Scans new unsigned processes launched from Temp/Downloads.</summary>
public sealed class BehaviorMonitorService : IDisposable
{
    private readonly ScanCoordinator _scanner;
    private readonly AppSettings _settings;
    private Timer? _timer;
    /// <summary>
    /// Each process ID is examined once. A concurrent set, as a tick can overlap the next tick or
    /// a restart.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _seenProcessIds = new();

    public BehaviorMonitorService(ScanCoordinator scanner, AppSettings settings)
    {
        _scanner = scanner;
        _settings = settings;
    }

    public void Start()
    {
        // Restarting disposes the old timer; a tick already running still finishes on the set.
        Stop();
        _seenProcessIds.Clear();
        // Processes already running at start are marked seen and never scanned here.
        SnapshotProcesses();
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void SnapshotProcesses()
    {
        foreach (var proc in Process.GetProcesses())
        {
            using (proc)
            {
                _seenProcessIds.TryAdd(proc.Id, 0);
            }
        }
    }

    private void Tick()
    {
        if (!_settings.RealTimeProtection || !_settings.BehaviorMonitoring)
            return;

        foreach (var proc in Process.GetProcesses())
        {
            using (proc)
            {
                // TryAdd returns false for a known ID; a reused ID of a new process is also skipped.
                if (!_seenProcessIds.TryAdd(proc.Id, 0))
                    continue;

                string? path = null;
                // Reading MainModule throws for protected or exited processes, which are skipped.
                try { path = proc.MainModule?.FileName; }
                catch { continue; }

                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    continue;

                // Lowercasing makes the folder match case-insensitive, e.g.
                // "C:\Users\A\Downloads\x.exe".
                var lower = path.ToLowerInvariant();
                if (!lower.Contains("\\temp\\") && !lower.Contains("\\downloads\\")
                    && !lower.Contains("\\appdata\\local\\temp\\"))
                    continue;

                if (IsSigned(path))
                    continue;

                // Fire-and-forget; the tick does not wait for or observe the scan.
                _ = _scanner.ScanSingleFileAsync(path, queueAlert: true);
            }
        }
    }

    private static bool IsSigned(string path)
    {
        try
        {
            var cert = X509Certificate.CreateFromSignedFile(path);
            // Signed means a certificate whose chain validates to a trusted root, so a self-signed,
            // expired or otherwise invalid certificate counts as unsigned.
            using var signer = new X509Certificate2(cert);
            return !string.IsNullOrWhiteSpace(cert?.Subject) && signer.Verify();
        }
        catch { return false; }
    }

    public void Dispose() => Stop();
}
