/*
 * A sliding-window limiter: it keeps the time of each consumed slot, drops times older than the
 * window before each query, and allows a new slot while fewer than Limit remain. Callers supply
 * now in seconds from one consistent clock.
 */
namespace PersonalAV.Core.Cloud;

internal sealed class LimitWindow
{
    private readonly double _windowSeconds;
    private readonly List<double> _timestamps = new();

    public LimitWindow(int limit, double windowSeconds)
    {
        Limit = limit;
        _windowSeconds = windowSeconds;
    }

    public int Limit { get; }

    public bool TryConsume(double now)
    {
        Prune(now);
        if (_timestamps.Count >= Limit)
            return false;
        _timestamps.Add(now);
        return true;
    }

    public double SecondsUntilAvailable(double now)
    {
        Prune(now);
        if (_timestamps.Count < Limit)
            return 0;
        // Limit 2, window 60 and times 10 and 30 at now 50 give 10 + 60 − 50 = 20 seconds.
        return Math.Max(0, _timestamps.Min() + _windowSeconds - now);
    }

    public int ActiveCount(double now)
    {
        Prune(now);
        return _timestamps.Count;
    }

    /// <summary>
    /// Adds without checking Limit, so the count can exceed it.
    /// </summary>
    public void Record(double now) => _timestamps.Add(now);

    private void Prune(double now)
    {
        var cutoff = now - _windowSeconds;
        // A time exactly one window old counts as expired, since the comparison uses <=.
        _timestamps.RemoveAll(t => t <= cutoff);
    }
}
