/*
 * Flags three kinds of process behavior and returns a BehaviorEvent, or null when nothing fires:
 * an unsigned binary run from a temp, downloads or appdata path, one process reaching more than 10
 * distinct remote IPs within 60 seconds, and more than 100 file opens by one process within 30
 * seconds. The two rate checks share one dictionary of timestamp lists. Record appends the current
 * time under a key, and CountInWindow prunes old entries before counting.
 */
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Behavior;

public sealed class BehaviorMonitor
{
    /// <summary>
    /// Keys are "egress:{pid}:{ip}" or "enum:{pid}" and match case-insensitively; the values are
    /// timestamps in seconds from Now.
    /// </summary>
    private readonly Dictionary<string, List<double>> _counters = new(StringComparer.OrdinalIgnoreCase);

    public BehaviorEvent? EvaluateUnsignedExecution(string path, bool isSigned)
    {
        var lower = path.ToLowerInvariant();
        var suspicious = new[] { "\\temp\\", "\\downloads\\", "\\appdata\\" };
        // A signed binary is never flagged, whatever its path.
        if (!isSigned && suspicious.Any(lower.Contains))
        {
            return new BehaviorEvent(BehaviorRule.UnsignedBinaryExecution, path, 0, path, null, null, null,
                "Unsigned binary from suspicious path");
        }
        return null;
    }

    public BehaviorEvent? EvaluateEgressBurst(int processId, string processName, string remoteIp)
    {
        var now = Now();
        Record($"egress:{processId}:{remoteIp}", now);
        // Egress timestamps and keys that left the 60-second window are dropped, so memory stays
        // bounded and only addresses in the window are counted and reported.
        foreach (var stale in _counters.Keys.Where(k => k.StartsWith("egress:", StringComparison.Ordinal)
                     && CountInWindow(k, 60.0, now) == 0).ToList())
            _counters.Remove(stale);
        // The trailing colon keeps process 1 from matching the keys of process 12.
        var prefix = $"egress:{processId}:";
        // Each IP key counts once however often it is contacted, so 11 distinct IPs give 11 > 10
        // and fire.
        var uniqueIps = _counters.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Count(k => _counters[k].Count > 0 && _counters[k][^1] > now - 60);

        if (uniqueIps > 10)
        {
            // The IP is recovered from the key by cutting off the prefix.
            var ips = _counters.Keys
                .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(k => k[prefix.Length..])
                .ToList();
            return new BehaviorEvent(BehaviorRule.NetworkEgressBurst, processName, processId, null, ips, null, null,
                $"{uniqueIps} unique external IPs in 60s");
        }
        return null;
    }

    public BehaviorEvent? EvaluateMassEnumeration(int processId, string processName, string filePath)
    {
        var now = Now();
        var key = $"enum:{processId}";
        // Recorded before counting, so the current open is included: the 101st open in the window
        // gives 101 > 100, which fires.
        Record(key, now);
        var count = CountInWindow(key, 30.0, now);
        if (count > 100)
        {
            return new BehaviorEvent(BehaviorRule.MassFileEnumeration, processName, processId, filePath, null, null, null,
                ">100 file opens in 30s");
        }
        return null;
    }

    private void Record(string key, double now)
    {
        if (!_counters.TryGetValue(key, out var list)) _counters[key] = list = [];
        list.Add(now);
    }

    private int CountInWindow(string key, double windowSeconds, double now)
    {
        if (!_counters.TryGetValue(key, out var list)) return 0;
        // Pruning happens in place, and an entry exactly windowSeconds old is dropped.
        list.RemoveAll(t => t <= now - windowSeconds);
        return list.Count;
    }

    /// <summary>
    /// TickCount64 counts milliseconds since system start, so these times ignore wall-clock
    /// changes.
    /// </summary>
    private static double Now() => Environment.TickCount64 / 1000.0;
}
