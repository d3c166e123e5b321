/*
 * Defines the VPN server slots and stores them as indented JSON in servers.json under the app's
 * vpn directory. Load starts from an empty list when the file is missing, unreadable or
 * deserializes to null. It then tops up the built-in slots and clears a specific shipped exit-node
 * name before returning. Save rewrites the whole file from the in-memory list, so callers change
 * VpnServer objects and then call Save.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace VelvoLor.Services.Vpn;

public sealed class VpnServer
{
    /// <summary>
    /// EnsureDefaults adds a default slot whenever its id is absent, and ConnectAsync compares ids
    /// to decide whether to disconnect first.
    /// </summary>
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public VpnKind Kind { get; set; } = VpnKind.WireGuard;
    /// <summary>Tailscale exit-node device name, e.g. my-server-home (tailnet).</summary>
    public string ExitNode { get; set; } = "";
    /// <summary>
    /// File name inside the vpn directory; without its extension it is also the WireGuard tunnel
    /// and adapter name.
    /// </summary>
    public string ConfigFileName { get; set; } = "";
    public bool IsBuiltIn { get; set; }
}

public enum VpnKind
{
    Tailscale,
    WireGuard,
}

public sealed class VpnSettings
{
    public List<VpnServer> Servers { get; set; } = new();

    public static string VpnDirectory => Path.Combine(AppSettings.AppDataDirectory, "vpn");

    private static string FilePath => Path.Combine(VpnDirectory, "servers.json");

    public static VpnSettings Load()
    {
        Directory.CreateDirectory(VpnDirectory);
        VpnSettings settings;
        if (File.Exists(FilePath))
        {
            try
            {
                var json = File.ReadAllText(FilePath);
                // A read or parse failure falls back to the defaults alone, and the next Save
                // overwrites the old file with that list.
                settings = JsonSerializer.Deserialize<VpnSettings>(json) ?? new VpnSettings();
            }
            catch
            {
                settings = new VpnSettings();
            }
        }
        else
        {
            settings = new VpnSettings();
        }

        settings.EnsureDefaults();
        settings.SanitizeShippedDefaults();
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(VpnDirectory);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json);
    }

    private void EnsureDefaults()
    {
        // Existing entries are kept. For a file holding only free2, "personal" goes first and
        // free1 and free3 are appended, giving personal, free2, free1, free3.
        if (Servers.All(s => s.Id != "personal"))
        {
            Servers.Insert(0, new VpnServer
            {
                Id = "personal",
                DisplayName = "My Tailscale Exit Node",
                Kind = VpnKind.Tailscale,
                ExitNode = "",
                IsBuiltIn = true,
            });
        }

        for (var i = 1; i <= 3; i++)
        {
            var id = $"free{i}";
            if (Servers.All(s => s.Id != id))
            {
                Servers.Add(new VpnServer
                {
                    Id = id,
                    DisplayName = $"Free Server {i}",
                    Kind = VpnKind.WireGuard,
                    ConfigFileName = $"{id}.conf",
                });
            }
        }
    }

    /// <summary>Older builds shipped the owner's tailnet node name. Clear it on upgrade.</summary>
    private void SanitizeShippedDefaults()
    {
        foreach (var server in Servers.Where(s => s.Kind == VpnKind.Tailscale))
        {
            // Matches the exit node exactly or any display name containing that value, ignoring
            // case; a null display name does not match.
            if (string.Equals(server.ExitNode, "exit-node-1.example", StringComparison.OrdinalIgnoreCase) ||
                (server.DisplayName?.Contains("exit-node-1.example", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                server.ExitNode = "";
                server.DisplayName = "My Tailscale Exit Node";
            }
        }
    }
}
