using System.Text.Json;
namespace VelvoLor.Services.Vpn;

/// <summary>Drives the installed tailscale.exe: sets or clears the exit node and probes nodes.</summary>
internal static class TailscaleHelper
{
    public static string? ExePath =>
        ProcessRunner.FindOnPathOrKnown("tailscale.exe", @"C:\Program Files\Tailscale\tailscale.exe");

    public static bool IsInstalled => ExePath != null;

    /// <returns>(success, error message). The error is tailscale's own message on failure.</returns>
    public static async Task<(bool ok, string error)> SetExitNodeAsync(string name)
    {
        var exe = ExePath;
        if (exe == null)
            return (false, "Tailscale is not installed.");
        var (code, output) = await ProcessRunner.RunAsync(exe, $"set \"--exit-node={name.Replace("\"", "")}\"");
        if (code == 0)
            return (true, "");
        return (false, string.IsNullOrWhiteSpace(output) ? "Tailscale could not change the exit node." : output);
    }

    /// <summary>An empty exit-node name stops routing through any exit node.</summary>
    public static Task<(bool ok, string error)> ClearExitNodeAsync() => SetExitNodeAsync("");

    /// <summary>True when `status --json` shows an ExitNodeStatus that is Online.</summary>
    public static async Task<bool> IsExitNodeActiveAsync()
    {
        var exe = ExePath;
        if (exe == null)
            return false;
        var (code, output) = await ProcessRunner.RunAsync(exe, "status --json");
        if (code != 0)
            return false;
        try
        {
            using var doc = JsonDocument.Parse(output);
            return doc.RootElement.TryGetProperty("ExitNodeStatus", out var status)
                   && status.ValueKind == JsonValueKind.Object
                   && status.TryGetProperty("Online", out var online)
                   && online.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>True when one `ping -c 1` to the node gets a pong.</summary>
    public static async Task<bool> IsNodeReachableAsync(string name)
    {
        var exe = ExePath;
        if (exe == null)
            return false;
        var (code, _) = await ProcessRunner.RunAsync(exe, $"ping -c 1 \"{name.Replace("\"", "")}\"");
        return code == 0;
    }
}
