/*
 * Tracks at most one VPN session over the server slots loaded from VpnSettings, and starts or
 * stops it through the Tailscale and WireGuard helpers. ConnectAsync and DetectActiveAsync both
 * end in BeginSession, which records the active server, the start time and a fresh traffic meter;
 * DisconnectAsync and a failed RefreshTailscaleLivenessAsync clear that state. GetStatus reads
 * these shared fields into a snapshot. For WireGuard it checks the tunnel adapter live, but for
 * Tailscale it uses a cached flag that changes only in BeginSession, DisconnectAsync and
 * RefreshTailscaleLivenessAsync. Edits to slots are persisted by the settings' Save.
 */
using System.IO;
using System.Net.NetworkInformation;
namespace VelvoLor.Services.Vpn;

/// <summary>Coordinates Tailscale exit-node or WireGuard tunnel connections.</summary>
public sealed class VpnManager
{
    private readonly VpnSettings _settings;
    /// <summary>
    /// Null whenever no session is tracked; GetStatus then reports zero bytes.
    /// </summary>
    private TrafficMeter? _meter;
    private VpnServer? _active;
    /// <summary>
    /// UTC start of the current session, used for SessionDuration; meaningful only while _active is
    /// set.
    /// </summary>
    private DateTime _connectedAt;
    /// <summary>
    /// Cached Tailscale liveness read by GetStatus: set to true at each session start, and false on
    /// disconnect or on a failed refresh.
    /// </summary>
    private bool _exitNodeLooksActive = true;

    public VpnManager()
    {
        // Load already adds any missing built-in slots, so the list holds at least those defaults.
        _settings = VpnSettings.Load();
    }

    public IReadOnlyList<VpnServer> Servers => _settings.Servers;

    public VpnServer? Active => _active;

    public bool WireGuardInstalled => WireGuardHelper.IsInstalled;

    public bool TailscaleInstalled => TailscaleHelper.IsInstalled;

    public string ConfigPathFor(VpnServer server) =>
        Path.Combine(VpnSettings.VpnDirectory, server.ConfigFileName);

    /// <summary>
    /// A Tailscale slot counts as configured once an exit node name is set, and a WireGuard slot
    /// once its .conf exists in the vpn directory.
    /// </summary>
    public bool IsConfigured(VpnServer server) =>
        server.Kind switch
        {
            VpnKind.Tailscale => !string.IsNullOrWhiteSpace(server.ExitNode),
            _ => File.Exists(ConfigPathFor(server)),
        };

    /// <summary>Pick up a tunnel that is already active when the app starts.</summary>
    public async Task DetectActiveAsync()
    {
        // Tailscale is checked first; if an exit node is active but no Tailscale slot exists,
        // detection falls through to WireGuard.
        if (await TailscaleHelper.IsExitNodeActiveAsync())
        {
            var ts = _settings.Servers.FirstOrDefault(s => s.Kind == VpnKind.Tailscale);
            if (ts != null)
            {
                BeginSession(ts);
                return;
            }
        }

        var tunnel = WireGuardHelper.ActiveTunnelName();
        if (tunnel != null)
        {
            // Matches the running adapter name against each slot's config file name without
            // extension, ignoring case; for example, adapter "free2" matches "free2.conf".
            var match = _settings.Servers.FirstOrDefault(s =>
                s.Kind == VpnKind.WireGuard &&
                string.Equals(WireGuardHelper.TunnelName(s.ConfigFileName), tunnel, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                BeginSession(match);
        }
    }

    /// <returns>(success, error message). Error is empty on success.</returns>
    public async Task<(bool ok, string error)> ConnectAsync(VpnServer server)
    {
        // Only a different server triggers a disconnect first. Connecting to the active server
        // again reruns the start and restarts the session counters.
        // A failed stop ends the connect, so the old tunnel stays tracked and can still be stopped.
        if (_active != null && _active.Id != server.Id)
        {
            var (stopped, stopError) = await DisconnectAsync();
            if (!stopped) return (false, stopError);
        }

        // Each precondition or start failure returns before BeginSession, so the previous state
        // stays as it was, or stays cleared if a different server was just disconnected.
        switch (server.Kind)
        {
            case VpnKind.Tailscale:
            {
                if (string.IsNullOrWhiteSpace(server.ExitNode))
                    return (false, "Configure your Tailscale exit node name first. See VPN → Setup guide.");
                if (!TailscaleHelper.IsInstalled)
                    return (false, "Tailscale is not installed. Install it from https://tailscale.com/download then try again.");
                var (ok, err) = await TailscaleHelper.SetExitNodeAsync(server.ExitNode);
                if (!ok) return (false, err);
                break;
            }
            case VpnKind.WireGuard:
            {
                if (!WireGuardHelper.IsInstalled)
                    return (false, "WireGuard is not installed. Use \"Install WireGuard\" first.");
                var path = ConfigPathFor(server);
                if (!File.Exists(path))
                    return (false, "Import a WireGuard .conf for this server first.");
                var (ok, err) = await WireGuardHelper.StartTunnelAsync(path);
                if (!ok) return (false, err);
                break;
            }
        }

        BeginSession(server);
        return (true, "");
    }

    /// <returns>(success, error message). Error is empty on success.</returns>
    public async Task<(bool ok, string error)> DisconnectAsync()
    {
        var active = _active;
        if (active == null)
        {
            // Even with no tracked session, the Tailscale exit node is cleared; its result is
            // ignored and success is always reported.
            await TailscaleHelper.ClearExitNodeAsync();
            return (true, "");
        }

        switch (active.Kind)
        {
            case VpnKind.Tailscale:
            {
                var (ok, err) = await TailscaleHelper.ClearExitNodeAsync();
                if (!ok) return (false, err);
                break;
            }
            case VpnKind.WireGuard:
            {
                var (ok, err) = await WireGuardHelper.StopTunnelAsync(
                    WireGuardHelper.TunnelName(active.ConfigFileName));
                if (!ok) return (false, err);
                break;
            }
        }

        // Reached only after a successful stop; a failed stop keeps the server tracked so it can
        // be stopped again.
        _active = null;
        _meter = null;
        _exitNodeLooksActive = false;
        return (true, "");
    }

    public VpnStatusSnapshot GetStatus()
    {
        if (_active == null)
        {
            return new VpnStatusSnapshot
            {
                Connected = false,
                Detail = "No VPN connection.",
            };
        }

        // WireGuard is checked by adapter name and Up status, so a dropped tunnel shows at once;
        // Tailscale needs a refresh first.
        var linkUp = _active.Kind switch
        {
            VpnKind.WireGuard => WireGuardHelper.IsTunnelUp(WireGuardHelper.TunnelName(_active.ConfigFileName)),
            _ => _exitNodeLooksActive,
        };

        // With no meter both counters are zero.
        var (down, up) = _meter?.Current() ?? (0L, 0L);
        return new VpnStatusSnapshot
        {
            Connected = linkUp,
            ActiveServer = _active,
            SessionBytesDown = down,
            SessionBytesUp = up,
            SessionDuration = DateTime.UtcNow - _connectedAt,
            Detail = linkUp
                ? $"Encrypted tunnel to {_active.DisplayName}."
                : "Tunnel dropped.",
        };
    }

    public async Task RefreshTailscaleLivenessAsync()
    {
        // Applies only to a Tailscale session; a failed probe drops the session, so the next
        // GetStatus reports no connection.
        if (_active?.Kind != VpnKind.Tailscale) return;
        _exitNodeLooksActive = await TailscaleHelper.IsExitNodeActiveAsync();
        if (!_exitNodeLooksActive)
        {
            _active = null;
            _meter = null;
        }
    }

    /// <summary>Probes whether the active Tailscale exit node can be reached.</summary>
    public async Task<bool> IsHomeServerReachableAsync()
    {
        // Returns true when no Tailscale session is active, including when nothing is connected;
        // an active Tailscale slot with no node name returns false.
        if (_active?.Kind != VpnKind.Tailscale)
            return true;
        if (string.IsNullOrWhiteSpace(_active.ExitNode))
            return false;
        return await TailscaleHelper.IsNodeReachableAsync(_active.ExitNode);
    }
    public void SetTailscaleExitNode(VpnServer server, string exitNodeName, string? displayName = null)
    {
        if (server.Kind != VpnKind.Tailscale)
            throw new InvalidOperationException("Not a Tailscale slot.");

        // For example, " home-box " with no display name gives ExitNode "home-box" and DisplayName
        // "Tailscale · home-box"; a blank name leaves DisplayName unchanged.
        server.ExitNode = exitNodeName.Trim();
        if (!string.IsNullOrWhiteSpace(displayName))
            server.DisplayName = displayName.Trim();
        else if (!string.IsNullOrWhiteSpace(server.ExitNode))
            server.DisplayName = $"Tailscale · {server.ExitNode}";
        _settings.Save();
    }

    public void ImportWireGuardConfig(VpnServer server, string sourcePath)
    {
        Directory.CreateDirectory(VpnSettings.VpnDirectory);
        var dest = ConfigPathFor(server);
        // Overwrites any earlier import for this slot; the target name comes from the slot's
        // ConfigFileName, so importing office.conf into free1 writes free1.conf and sets
        // DisplayName to "office".
        File.Copy(sourcePath, dest, overwrite: true);
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        if (!string.IsNullOrWhiteSpace(name))
            server.DisplayName = name;
        _settings.Save();
    }

    public void SaveServers()
    {
        _settings.Save();
    }

    private void BeginSession(VpnServer server)
    {
        _active = server;
        _connectedAt = DateTime.UtcNow;
        _exitNodeLooksActive = true;
        _meter = new TrafficMeter(AdapterMatcherFor(server));
        // The baseline reset makes byte counts start at zero for each session, including a
        // reconnect to the same server.
        _meter.ResetBaseline();
    }

    /// <summary>
    /// A Tailscale session counts any adapter whose name or description contains "Tailscale". A
    /// WireGuard session counts the adapter named after the tunnel, plus any adapter whose
    /// description contains "WireGuard".
    /// </summary>
    private static System.Func<NetworkInterface, bool> AdapterMatcherFor(VpnServer server)
    {
        if (server.Kind == VpnKind.Tailscale)
        {
            return ni =>
                ni.Description.Contains("Tailscale", StringComparison.OrdinalIgnoreCase) ||
                ni.Name.Contains("Tailscale", StringComparison.OrdinalIgnoreCase);
        }

        var tunnel = WireGuardHelper.TunnelName(server.ConfigFileName);
        return ni =>
            string.Equals(ni.Name, tunnel, StringComparison.OrdinalIgnoreCase) ||
            ni.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase);
    }
}
