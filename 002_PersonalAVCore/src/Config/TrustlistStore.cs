using System.Text.Json;

namespace PersonalAV.Core.Config;

/// <summary>
/// The cured trustlist: SHA-256 hashes of files that are allowed without a scan, kept as a JSON
/// array of strings beside the API keys.
/// </summary>
public static class TrustlistStore
{
    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".personal_av", "trustlist.json");

    public static IReadOnlySet<string> Load()
    {
        // A missing file is an empty list; hashes compare case-insensitively.
        if (!File.Exists(FilePath))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var json = File.ReadAllText(FilePath);
        // A JSON null document is an empty list; malformed JSON throws.
        return new HashSet<string>(JsonSerializer.Deserialize<string[]>(json) ?? [], StringComparer.OrdinalIgnoreCase);
    }
}
