/*
 * Wraps the WireGuard command-line tool and network-interface queries for VpnManager. Install,
 * start and stop each run an elevated process through ProcessRunner and turn its exit code and
 * output into an (ok, error) pair. An exit code of -2 passes the output through as the error
 * unchanged. Tunnel state comes from the system's network interfaces, matching a tunnel by adapter
 * name, which is its config file name without extension.
 */
using System.IO;
using System.Net.NetworkInformation;
namespace VelvoLor.Services.Vpn;

/// <summary>Manages WireGuard tunnel services via the installed wireguard.exe (requires admin for tunnel service operations).</summary>
internal static class WireGuardHelper
{
    private const string WingetId = "WireGuard.WireGuard";

    /// <summary>
    /// Resolved again on every access, so an install during the session is picked up without a
    /// restart.
    /// </summary>
    public static string? ExePath =>
        ProcessRunner.FindOnPathOrKnown("wireguard.exe", @"C:\Program Files\WireGuard\wireguard.exe");

    public static bool IsInstalled => ExePath != null;

    public static string TunnelName(string configFileName) =>
        Path.GetFileNameWithoutExtension(configFileName);

    public static async Task<(bool ok, string error)> InstallWireGuardAsync()
    {
        var winget = ProcessRunner.FindOnPathOrKnown("winget.exe");
        if (winget == null)
            return (false, "winget is not available. Install WireGuard manually from wireguard.com.");

        // Allows up to 300 seconds and installs the exact package id silently, accepting the
        // source and package agreements.
        var (code, outp) = await ProcessRunner.RunElevatedAsync(winget,
            $"install --id {WingetId} -e --silent --accept-source-agreements --accept-package-agreements",
            timeoutMs: 300_000);

        if (code == -2)
            return (false, outp);

        // A nonzero exit code still counts as success if wireguard.exe can now be found; the last
        // check rejects a zero code when no exe is found.
        if (code != 0 && !IsInstalled)
            return (false, string.IsNullOrWhiteSpace(outp) ? "WireGuard install did not complete." : outp);

        return IsInstalled ? (true, "") : (false, "WireGuard install did not complete.");
    }

    public static async Task<(bool ok, string error)> StartTunnelAsync(string configPath)
    {
        var exe = ExePath;
        if (exe == null)
            return (false, "WireGuard is not installed.");
        if (!File.Exists(configPath))
            return (false, "No WireGuard config imported for this server.");

        // The config path is passed quoted; only exit code 0 counts as started, and empty output
        // gets a generic message.
        var (code, outp) = await ProcessRunner.RunElevatedAsync(exe, $"/installtunnelservice \"{configPath}\"");
        if (code == -2)
            return (false, outp);
        return code == 0
            ? (true, "")
            : (false, string.IsNullOrWhiteSpace(outp) ? "WireGuard could not start the tunnel." : outp);
    }

    public static async Task<(bool ok, string error)> StopTunnelAsync(string tunnelName)
    {
        var exe = ExePath;
        if (exe == null)
            return (false, "WireGuard is not installed.");

        // Embedded quotes are stripped before the name is quoted as one argument; only exit code 0
        // counts as stopped.
        var (code, outp) = await ProcessRunner.RunElevatedAsync(exe, $"/uninstalltunnelservice \"{tunnelName?.Replace("\"", "")}\"");
        if (code == -2)
            return (false, outp);
        return code == 0 ? (true, "") : (false, outp);
    }

    public static bool IsTunnelUp(string tunnelName)
    {
        try
        {
            // Needs an adapter with that name that is Up, so an installed but stopped tunnel gives
            // false, as do enumeration errors.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(ni => ni.OperationalStatus == OperationalStatus.Up &&
                           string.Equals(ni.Name, tunnelName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    public static string? ActiveTunnelName()
    {
        try
        {
            // Takes the first Up adapter whose description contains "WireGuard"; with several
            // tunnels, the one returned depends on enumeration order.
            var ni = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up &&
                                     n.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase));
            return ni?.Name;
        }
        catch
        {
            return null;
        }
    }
}
