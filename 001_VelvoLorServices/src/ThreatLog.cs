using System.IO;
using System.Text.Json;

namespace VelvoLor.Services;

/// <summary>One detection in the threat log: what was found where, what was done and who found it.</summary>
public sealed record ThreatLogEntry(DateTime Time, string Path, string Threat, string Action, string Source);

/// <summary>The threat log, kept as threat_log.json in the app-data folder.</summary>
public static class ThreatLog
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppSettings.AppDataDirectory, "threat_log.json");

    /// <summary>
    /// Adds the entry and returns true. Without bypassDedup, an entry whose path (case-insensitive),
    /// threat and action are already logged is a duplicate: nothing is added and it returns false.
    /// </summary>
    public static bool TryAdd(ThreatLogEntry entry, bool bypassDedup = false)
    {
        lock (Gate)
        {
            var entries = Load();
            if (!bypassDedup && entries.Any(e =>
                    string.Equals(e.Path, entry.Path, StringComparison.OrdinalIgnoreCase)
                    && e.Threat == entry.Threat
                    && e.Action == entry.Action))
                return false;

            entries.Add(entry);
            Directory.CreateDirectory(AppSettings.AppDataDirectory);
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
    }

    private static List<ThreatLogEntry> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new();
            // A corrupt or unreadable log starts empty instead of failing the detection.
            return JsonSerializer.Deserialize<List<ThreatLogEntry>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch
        {
            return new();
        }
    }
}
