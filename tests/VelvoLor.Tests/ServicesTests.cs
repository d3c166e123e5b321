using System.Text.Json;
using VelvoLor.Services;

namespace VelvoLor.Tests;

/// <summary>The app's quarantine, threat log, settings, scan cache and key status, in a temp app-data folder.</summary>
[Collection(EnvironmentCollection.Name)]
public sealed class ServicesTests : IDisposable
{
    private readonly TestEnv _env = new();

    public ServicesTests() => _env.Set("IRONSHIELD_TEST_APPDATA", Path.Combine(_env.Home, "appdata"));

    public void Dispose() => _env.Dispose();

    [Fact]
    public void QuarantineMovesTheFileAwayAndKeepsItsRecord()
    {
        var path = _env.WriteFile("Downloads/evil.exe", "payload");

        new QuarantineService().QuarantineFile(path, "ClamAV: Test.Marker FOUND");

        Assert.False(File.Exists(path));
        var kept = Assert.Single(Directory.GetFiles(QuarantineService.QuarantineDirectory, "*.quarantine"));
        Assert.Equal("payload", File.ReadAllText(kept));
        var record = JsonSerializer.Deserialize<QuarantineRecord>(File.ReadAllText(Path.ChangeExtension(kept, ".json")))!;
        Assert.Equal((path, "ClamAV: Test.Marker FOUND"), (record.OriginalPath, record.Detail));

        Assert.ThrowsAny<IOException>(() => new QuarantineService().QuarantineFile(path, "again"));
    }

    [Fact]
    public void ThreatLogRefusesADuplicateUnlessBypassed()
    {
        var entry = new ThreatLogEntry(DateTime.Now, @"C:\Users\A\evil.exe", "Test.Marker", "flagged", "ClamAV");

        Assert.True(ThreatLog.TryAdd(entry));
        Assert.False(ThreatLog.TryAdd(entry with { Path = @"C:\USERS\A\EVIL.EXE", Source = "Real-time" }));
        Assert.True(ThreatLog.TryAdd(entry with { Action = "quarantined" }));
        Assert.True(ThreatLog.TryAdd(entry, bypassDedup: true));

        var logged = JsonSerializer.Deserialize<List<ThreatLogEntry>>(
            File.ReadAllText(Path.Combine(AppSettings.AppDataDirectory, "threat_log.json")))!;
        Assert.Equal(["flagged", "quarantined", "flagged"], logged.Select(e => e.Action));
    }

    [Fact]
    public void SettingsAreSavedAndLoaded()
    {
        Assert.True(AppSettings.Load().RealTimeProtection);
        var settings = new AppSettings { RealTimeProtection = false, ScheduleHour = 23, ExcludedPaths = [@"D:\Games"] };

        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal((false, 23, @"D:\Games"), (loaded.RealTimeProtection, loaded.ScheduleHour, loaded.ExcludedPaths.Single()));
    }

    [Fact]
    public void ScanCacheHitsAFreshCleanFileUntilItChanges()
    {
        var path = _env.WriteFile("tool.exe", "v1");
        new ScanCache().RememberClean(path, "abc123");

        // A new cache reads the remembered entry from disk.
        Assert.True(new ScanCache().TryGetFreshClean(path, out var sha));
        Assert.Equal("abc123", sha);

        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(5));
        Assert.False(new ScanCache().TryGetFreshClean(path, out _));
    }

    [Fact]
    public void ApiKeyStatusCountsTheKeysInTheKeyFile()
    {
        _env.WriteFile(".personal_av/api_keys.json", """{"virustotal":"k","otx":" ","abuseipdb":"k"}""");

        var status = ApiKeySettings.GetProviderStatus();

        Assert.Equal(["VirusTotal", "AbuseIPDB"], status.Where(s => s.Configured).Select(s => s.Provider));
        Assert.Equal("2 of 9 cloud providers configured", ApiKeySettings.FormatStatusSummary());
    }
}
