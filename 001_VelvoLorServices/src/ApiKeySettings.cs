/*
 * Reports which threat-intelligence providers have a key in the shared API key store, and opens
 * that store's file or folder with the shell. Each status call loads the store once and pairs
 * every provider label with whether its key is set. The summary counts those results. Opening the
 * file first creates the folder and, when no file exists, writes an indented JSON template with
 * empty values so there is something to open.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace VelvoLor.Services;

/// <summary>Manages cloud provider API keys.</summary>
public static class ApiKeySettings
{
    /// <summary>
    /// Each pair holds the key looked up in the store and the label that is reported. Results come
    /// back in this order, and the array length is the total in the summary, e.g. "3 of 9 cloud
    /// providers configured".
    /// </summary>
    private static readonly (string Key, string Label)[] Providers =
    {
        ("virustotal", "VirusTotal"),
        ("otx", "AlienVault OTX"),
        ("malwarebazaar", "MalwareBazaar"),
        ("threatfox", "ThreatFox"),
        ("urlhaus", "URLhaus"),
        ("abuseipdb", "AbuseIPDB"),
        ("kaspersky_opentip", "Kaspersky OpenTIP"),
        ("metadefender", "MetaDefender"),
        ("hybrid_analysis", "Hybrid Analysis"),
    };

    public static string ConfigDirectory =>
        Path.GetDirectoryName(PersonalAV.Core.Config.ApiKeyStore.FilePath)!;

    public static IReadOnlyList<(string Provider, bool Configured)> GetProviderStatus()
    {
        var keys = PersonalAV.Core.Config.ApiKeyStore.Load();
        // A key that is missing, empty or only whitespace counts as not configured.
        return Providers.Select(p => (
            p.Label,
            !string.IsNullOrWhiteSpace(keys.GetValueOrDefault(p.Key))
        )).ToList();
    }

    public static string FormatStatusSummary()
    {
        var configured = GetProviderStatus().Count(i => i.Configured);
        return $"{configured} of {Providers.Length} cloud providers configured";
    }

    public static void OpenConfigFile()
    {
        Directory.CreateDirectory(ConfigDirectory);
        var path = PersonalAV.Core.Config.ApiKeyStore.FilePath;
        if (!File.Exists(path))
        {
            var template = new Dictionary<string, string>
            {
                ["virustotal"] = "",
                ["otx"] = "",
                ["malwarebazaar"] = "",
                ["threatfox"] = "",
                ["urlhaus"] = "",
            };
            File.WriteAllText(path,
                JsonSerializer.Serialize(template, new JsonSerializerOptions { WriteIndented = true }));
        }

        // UseShellExecute passes the path to the shell, which opens it with the program associated
        // with the file.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public static void OpenConfigFolder()
    {
        Directory.CreateDirectory(ConfigDirectory);
        Process.Start(new ProcessStartInfo(ConfigDirectory) { UseShellExecute = true });
    }
}
