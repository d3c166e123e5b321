/*
 * Holds persisted user preferences for protection, scheduling, scan limits and running counters,
 * stored as indented JSON in settings.json under a per-user data directory. Load first runs a
 * one-time migration from a legacy folder, then returns defaults when no file exists. Properties
 * absent from the JSON keep their initializer values. Save overwrites the whole file with the
 * current object. Either of two environment variables can redirect the data directory, which also
 * turns the migration off.
 */
using System.IO;
using System.Text.Json;

namespace VelvoLor.Services;

public sealed class AppSettings
{
    public bool RealTimeProtection { get; set; } = true;
    public bool DownloadGuard { get; set; } = true;
    public bool CloudChecks { get; set; } = true;
    public bool ShowNotifications { get; set; }
    public bool StartWithWindows { get; set; } = true;
    public bool AutoQuarantine { get; set; }
    public int ScheduleHour { get; set; } = 2;
    public int ScheduleMinute { get; set; }
    public bool ScheduleEnabled { get; set; }
    public bool ScanOnStartup { get; set; }
    public bool ScanUsbOnInsert { get; set; } = true;

    public bool BehaviorMonitoring { get; set; } = true;
    public int ProcessScanIntervalMinutes { get; set; } = 15;
    public int MaxScanFileSizeMb { get; set; } = 256;
    public bool AutoUpdateDefinitions { get; set; } = true;
    public int DefinitionUpdateHour { get; set; } = 3;
    public string LastDefinitionUpdate { get; set; } = "";

    public List<string> ExcludedPaths { get; set; } = new();
    public string LastQuickScan { get; set; } = "";
    public string LastFullScan { get; set; } = "";
    public int ThreatsBlocked { get; set; }
    public int FilesScanned { get; set; }
    public bool ScanProcessesOnStartup { get; set; }
    public bool EulaAccepted { get; set; }
    public string EulaAcceptedVersion { get; set; } = "";

    public static string AppDataDirectory
    {
        get
        {
            // The first variable wins when both are set. Blank values fall through to the per-user
            // local application data folder.
            var testDir = Environment.GetEnvironmentVariable("IRONSHIELD_TEST_APPDATA")
                ?? Environment.GetEnvironmentVariable("DORVIVIK_TEST_APPDATA");
            if (!string.IsNullOrWhiteSpace(testDir))
                return testDir;
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppBranding.AppDataFolder);
        }
    }

    private static string SettingsFilePath => Path.Combine(AppDataDirectory, "settings.json");

    public static AppSettings Load()
    {
        // Migration runs before the directory is created, because it treats a new folder that
        // already holds settings.json as already migrated.
        MigrateLegacyAppDataIfNeeded();
        Directory.CreateDirectory(AppDataDirectory);
        if (!File.Exists(SettingsFilePath))
            return new AppSettings();

        var json = File.ReadAllText(SettingsFilePath);
        // A JSON literal null deserializes to null, so defaults are used instead. Malformed JSON
        // throws to the caller.
        return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataDirectory);
        File.WriteAllText(SettingsFilePath,
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>One-time copy of %LocalAppData%\VelvoLor → IronShield after rebrand.</summary>
    private static void MigrateLegacyAppDataIfNeeded()
    {
        try
        {
            // With a redirected test directory, the real per-user folders are left untouched.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IRONSHIELD_TEST_APPDATA"))
                || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DORVIVIK_TEST_APPDATA")))
                return;

            var newDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppBranding.AppDataFolder);
            var oldDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppBranding.LegacyAppDataFolder);

            // Migration counts as done once the new folder has settings.json. Because existing
            // files are never overwritten below, a copy that stopped partway is completed on a
            // later run without clobbering what was already copied.
            if (Directory.Exists(newDir) && File.Exists(Path.Combine(newDir, "settings.json")))
                return;
            if (!Directory.Exists(oldDir))
                return;

            Directory.CreateDirectory(newDir);
            // Copies the whole tree by relative path, so old\logs\a.txt lands at new\logs\a.txt,
            // with missing subfolders created first.
            foreach (var file in Directory.GetFiles(oldDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(oldDir, file);
                var dest = Path.Combine(newDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (!File.Exists(dest))
                    File.Copy(file, dest);
            }
        }
        catch { /* non-fatal */ }
    }
}
