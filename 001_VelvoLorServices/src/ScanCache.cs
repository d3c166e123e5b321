/*
 * Remembers files judged clean, keyed by lowercased full path together with their hash and last
 * write time, and persists the map as JSON in the app data directory. A lookup counts as clean
 * only when the file's current last write time equals the stored ticks exactly. A changed
 * timestamp or a read error means the file is rescanned. Each remembered file rewrites the whole
 * cache file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelvoLor.Services;

/// <summary>Skips re-scanning unchanged files (path + mtime).</summary>
public sealed class ScanCache
{
    private sealed record CacheEntry(string Sha256, long LastWriteUtcTicks, string Verdict);

    private readonly Dictionary<string, CacheEntry> _entries;
    private readonly string _path;

    public ScanCache()
    {
        _path = Path.Combine(AppSettings.AppDataDirectory, "scan_cache.json");
        _entries = Load();
    }

    public bool TryGetFreshClean(string filePath, out string sha256)
    {
        sha256 = "";
        // Keys are lowercased by Normalize, so matching does not depend on the comparer of the
        // loaded dictionary.
        if (!_entries.TryGetValue(Normalize(filePath), out var entry))
            return false;

        try
        {
            var fi = new FileInfo(filePath);
            if (fi.LastWriteTimeUtc.Ticks != entry.LastWriteUtcTicks)
                return false;
            // The hash is returned whenever the timestamp matches. Only RememberClean writes
            // entries, always with the verdict "clean".
            sha256 = entry.Sha256;
            return entry.Verdict == "clean";
        }
        catch
        {
            return false;
        }
    }

    public void RememberClean(string filePath, string sha256)
    {
        try
        {
            var fi = new FileInfo(filePath);
            _entries[Normalize(filePath)] = new CacheEntry(sha256, fi.LastWriteTimeUtc.Ticks, "clean");
            // If saving throws, the error is swallowed and the entry still stays in memory for
            // this session.
            Save();
        }
        catch { /* non-fatal */ }
    }

    private static string Normalize(string path) => Path.GetFullPath(path).ToLowerInvariant();

    private Dictionary<string, CacheEntry> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new(StringComparer.OrdinalIgnoreCase);
            var json = File.ReadAllText(_path);
            // A missing, unreadable or corrupt cache file yields an empty cache instead of an
            // error.
            return JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(json)
                ?? new(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path,
            JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
    }
}
