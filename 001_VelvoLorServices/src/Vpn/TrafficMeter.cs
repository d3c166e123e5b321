using System;
using System.Net.NetworkInformation;

namespace VelvoLor.Services.Vpn;

/// <summary>
/// Samples the local kernel's per-interface byte counters and reports
/// what changed since the last baseline. Read-only — never writes or
/// resets anything, so it's safe to call as often as you want.
///
/// The caller decides WHICH interface to meter (pass a predicate) and
/// WHEN to sample. The first <see cref="Current"/> call after
/// <see cref="ResetBaseline"/> reports zeros — that's the baseline
/// itself. Subsequent calls report deltas.
///
/// If no matching interface exists (e.g. the VPN link has dropped),
/// every call returns (0, 0) — no throws, no logging. The UI just
/// shows zeros until the interface comes back up.
/// </summary>
internal sealed class TrafficMeter
{
    private readonly Func<NetworkInterface, bool> _match;
    private long _baseRecv;
    private long _baseSent;
    private bool _hasBaseline;

    public TrafficMeter(Func<NetworkInterface, bool> match) => _match = match;

    /// <summary>
    /// Start a new session. The next call to <see cref="Current"/>
    /// reports zeros; everything after that is relative to now.
    /// If no matching interface exists, the meter stays un-baselined.
    /// </summary>
    public void ResetBaseline()
    {
        var (recv, sent, found) = Read();
        _baseRecv = recv;
        _baseSent = sent;
        // The counters are stored even when found is false, but they are never used without this
        // flag.
        _hasBaseline = found;
    }

    /// <summary>
    /// Bytes received and sent since the last <see cref="ResetBaseline"/>.
    /// Returns (0, 0) if no matching interface exists or the meter has
    /// never been baselined.
    /// </summary>
    public (long Recv, long Sent) Current()
    {
        var (recv, sent, found) = Read();
        // A baseline taken while the interface was absent leaves _hasBaseline false, so
        // reappearance alone never yields deltas; ResetBaseline must run again.
        if (!found || !_hasBaseline)
            return (0, 0);
        // Guard against interface-reset counters going backwards: a Max
        // on the delta keeps the UI from showing negative numbers when
        // the OS reboots an interface mid-session.
        var dr = Math.Max(0, recv - _baseRecv);
        var ds = Math.Max(0, sent - _baseSent);
        return (dr, ds);
    }

    private (long Recv, long Sent, bool Found) Read()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only the first interface the predicate accepts is metered; later matches are
                // ignored, so a loose predicate can pick a different adapter after enumeration
                // order changes.
                if (!_match(nic)) continue;
                // IPInterfaceStatistics.BytesReceived is cumulative since
                // the OS booted the interface. No P/Invoke needed.
                var stats = nic.GetIPStatistics();
                return (stats.BytesReceived, stats.BytesSent, true);
            }
        }
        catch
        {
            // Enumerating interfaces can throw on weird drivers; treat
            // that the same as "no match" — caller just shows zeros.
        }
        // Zeros here are indistinguishable from a real idle interface except through the Found
        // flag.
        return (0, 0, false);
    }

    /// <summary>
    /// Human-readable "342 B" / "5.20 MB" / "1.04 GB" style formatter.
    /// Exposed on the meter itself so the view model and any tests can
    /// use the same rounding and thresholds.
    /// </summary>
    public static string Format(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int u = 0;
        // Each pass divides by 1024 and stops at TB, so 5,452,595 bytes becomes 5.20 MB; values
        // past the TB range stay in TB with a larger number.
        while (value >= 1024 && u < units.Length - 1)
        {
            value /= 1024;
            u++;
        }
        // Plain bytes are shown as an integer; larger units get two decimals.
        return u == 0 ? $"{bytes} B" : $"{value:0.00} {units[u]}";
    }
}
