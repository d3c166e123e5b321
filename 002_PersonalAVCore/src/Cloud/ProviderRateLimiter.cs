/*
 * Decides whether one provider may take another request. It can apply optional per-minute,
 * per-hour and per-day caps, daily caps for hash lookups, downloads and uploads, and a retry-after
 * pause. Callers supply now in seconds. CanSend only checks, while Consume checks and then records
 * the request in every window that applies, so a hash lookup counts against the general windows
 * and its own daily one.
 */
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Cloud;

public sealed class ProviderRateLimiter
{
    private readonly LimitWindow? _perMinute;
    private readonly LimitWindow? _perHour;
    private readonly LimitWindow? _perDay;
    private readonly LimitWindow? _hashLookupsDay;
    private readonly LimitWindow? _fileDownloadsDay;
    private readonly LimitWindow? _fileUploadsDay;

    public string ProviderId { get; }
    public double PausedUntil { get; private set; }

    public ProviderRateLimiter(string providerId, RateLimits limits)
    {
        ProviderId = providerId;
        // A missing limit leaves its window null, and a null window imposes no cap.
        _perMinute = limits.PerMinute is { } pm ? new LimitWindow(pm, 60) : null;
        _perHour = limits.PerHour is { } ph ? new LimitWindow(ph, 3600) : null;
        _perDay = limits.PerDay is { } pd ? new LimitWindow(pd, 86400) : null;
        _hashLookupsDay = limits.HashLookupsPerDay is { } hl ? new LimitWindow(hl, 86400) : null;
        _fileDownloadsDay = limits.FileDownloadsPerDay is { } fd ? new LimitWindow(fd, 86400) : null;
        _fileUploadsDay = limits.FileUploadsPerDay is { } fu ? new LimitWindow(fu, 86400) : null;
    }

    public bool CanSend(double now, bool isHashLookup = false, bool isFileDownload = false, bool isFileUpload = false)
    {
        if (now < PausedUntil) return false;
        foreach (var w in Windows(isHashLookup, isFileDownload, isFileUpload))
        {
            // The check fails once the active count reaches the limit: with a limit of 4 and 4
            // active requests, it returns false.
            if (w != null && w.ActiveCount(now) >= w.Limit) return false;
        }
        return true;
    }

    public bool Consume(double now, bool isHashLookup = false, bool isFileDownload = false, bool isFileUpload = false)
    {
        // A refused request is recorded nowhere.
        if (!CanSend(now, isHashLookup, isFileDownload, isFileUpload)) return false;
        foreach (var w in Windows(isHashLookup, isFileDownload, isFileUpload))
        {
            w?.Record(now);
        }
        return true;
    }

    public void PauseForRateLimit(double retryAfterSeconds, double now)
    {
        // Max keeps a longer pause: if paused until 100, then at now 90 with a retry of 5 the
        // pause stays at 100.
        PausedUntil = Math.Max(PausedUntil, now + retryAfterSeconds);
    }

    public double SecondsUntilAvailable(double now, bool isHashLookup = false, bool isFileDownload = false, bool isFileUpload = false)
    {
        // The longer of an active retry-after pause and the fullest window's wait.
        var pause = now < PausedUntil ? PausedUntil - now : 0;
        // If all the windows are null the sequence is empty, and DefaultIfEmpty stops Max from
        // throwing.
        return Math.Max(pause, Windows(isHashLookup, isFileDownload, isFileUpload)
            .Where(w => w != null)
            .Select(w => w!.SecondsUntilAvailable(now))
            .DefaultIfEmpty(0)
            .Max());
    }

    /// <summary>
    /// The three general windows are always yielded, even when null, and each flag adds its own
    /// daily window.
    /// </summary>
    private IEnumerable<LimitWindow?> Windows(bool isHashLookup, bool isFileDownload, bool isFileUpload)
    {
        yield return _perMinute;
        yield return _perHour;
        yield return _perDay;
        if (isHashLookup) yield return _hashLookupsDay;
        if (isFileDownload) yield return _fileDownloadsDay;
        if (isFileUpload) yield return _fileUploadsDay;
    }
}
