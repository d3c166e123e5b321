using PersonalAV.Core.Engine;
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Tests;

/// <summary>PersonalAvEngine's jobs: ScanFile through clamscan (stubs/clamav) and HandleBehavior.</summary>
[Collection(EnvironmentCollection.Name)]
public sealed class EngineTests
{
    /// <summary>The text that stubs/clamav/database/test-marker.ndb matches.</summary>
    public const string Marker = "PERSONALAV-TEST-SIGNATURE-MARKER";

    [Fact]
    public async Task ScanFile_AllowsACleanFile()
    {
        using var env = new TestEnv();
        using var engine = new PersonalAvEngine(startDispatcher: false);

        var decision = engine.ScanFile(env.WriteFile("notes.txt", "nothing to see"));

        Assert.Equal(("allow", Verdict.Clean, (Verdict?)null), (decision.Action, decision.Local.Verdict, decision.CloudVerdict));
        Assert.Empty(await DrainAsync(engine));
    }

    [Fact]
    public async Task ScanFile_QuarantinesTheMarkerSampleWithItsSignatureAndNoCloudCheck()
    {
        using var env = new TestEnv();
        using var engine = new PersonalAvEngine(startDispatcher: false);

        var decision = engine.ScanFile(env.WriteFile("sample.bin", $"head {Marker} tail"), forceCloud: true);

        Assert.Equal(("quarantine", Verdict.Malicious), (decision.Action, decision.Local.Verdict));
        Assert.Contains("PersonalAV.Test.Marker", decision.Local.Signature);
        Assert.Empty(await DrainAsync(engine));
    }

    [Fact]
    public async Task ScanFile_ForceCloudQueuesACleanFileByItsHash()
    {
        using var env = new TestEnv();
        using var engine = new PersonalAvEngine(startDispatcher: false);
        var path = env.WriteFile("tool.exe", "a clean tool");

        var decision = engine.ScanFile(path, forceCloud: true);

        Assert.Equal(("pending_cloud", Verdict.Unknown), (decision.Action, decision.CloudVerdict));
        var results = await DrainAsync(engine);
        // Without API keys every hash provider answers, skipped.
        Assert.Equal(7, results.Count);
        Assert.All(results, r => Assert.Equal((IndicatorType.FileHash, CloudDispatcher.HashFile(path), Verdict.Skipped),
            (r.IndicatorType, r.Value, r.Verdict)));
    }

    [Fact]
    public async Task ScanFile_AllowsTheEmptyFileWithoutACloudCheck()
    {
        using var env = new TestEnv();
        using var engine = new PersonalAvEngine(startDispatcher: false);

        var decision = engine.ScanFile(env.WriteFile("empty.dat", ""), forceCloud: true);

        Assert.Equal("allow", decision.Action);
        Assert.Empty(await DrainAsync(engine));
    }

    [Fact]
    public void ScanFile_WithoutClamscanIsSkipped()
    {
        using var env = new TestEnv(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), keepPath: false);
        using var engine = new PersonalAvEngine(startDispatcher: false);

        var decision = engine.ScanFile(env.WriteFile("a.txt", "text"));

        Assert.False(engine.Clam.Available);
        Assert.Equal(Verdict.Skipped, decision.Local.Verdict);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task ScanFile_ReturnsWhenClamscanWritesMoreWarningsThanAPipeHolds()
    {
        var dir = Directory.CreateTempSubdirectory("pav-noisy").FullName;
        var clamscan = Path.Combine(dir, "clamscan");
        File.WriteAllText(clamscan, "#!/bin/sh\nyes 'LibClamAV Warning: the database is old' | head -n 4000 >&2\n"
            + $"exec '{Path.Combine(TestEnv.RepoRoot, "stubs", "clamav", "clamscan")}' \"$@\"\n");
        File.SetUnixFileMode(clamscan, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var env = new TestEnv(dir);
        using var engine = new PersonalAvEngine(startDispatcher: false);
        var path = env.WriteFile("sample.bin", Marker);

        var decision = await Task.Run(() => engine.ScanFile(path)).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(Verdict.Malicious, decision.Local.Verdict);
        Directory.Delete(dir, recursive: true);
    }

    [Theory]
    [InlineData(true, true, Verdict.Trusted, "allow")]
    [InlineData(false, true, Verdict.Malicious, "quarantine")]
    [InlineData(true, false, Verdict.Malicious, "quarantine")]
    public void ScanFile_TrustlistedFileIsTrustedWithoutAScan(bool listed, bool applyTrustlists, Verdict local, string action)
    {
        using var env = new TestEnv();
        var path = env.WriteFile("sample.bin", Marker);
        var sha = CloudDispatcher.HashFile(path).ToUpperInvariant();
        env.WriteFile(".personal_av/trustlist.json", listed ? $"[\"{sha}\"]" : "[]");
        using var engine = new PersonalAvEngine(startDispatcher: false, applyCuredTrustlists: applyTrustlists);

        var decision = engine.ScanFile(path);

        Assert.Equal((local, action), (decision.Local.Verdict, decision.Action));
    }

    [Fact]
    public async Task HandleBehavior_SubmitsAnExistingFileWithItsIndicators()
    {
        using var env = new TestEnv();
        using var engine = new PersonalAvEngine(startDispatcher: false);
        var path = env.WriteFile("dropper.exe", "not a known sample");

        engine.HandleBehavior(new BehaviorEvent(BehaviorRule.NetworkEgressBurst, "dropper", 42, path, ["203.0.113.66"]));

        var results = await DrainAsync(engine);
        // The rule keeps the hash from providers that map NetworkEgressBurst to IPs only.
        Assert.Equal(["hybrid_analysis", "malwarebazaar", "metadefender"],
            results.Where(r => r.IndicatorType == IndicatorType.FileHash).Select(r => r.ProviderId).Order());
        Assert.Contains(results, r => r is { ProviderId: "abuseipdb", Value: "203.0.113.66" });

        // A file that clamscan already catches is not sent.
        var sample = env.WriteFile("sample.exe", Marker);
        engine.HandleBehavior(new BehaviorEvent(BehaviorRule.NetworkEgressBurst, "sample", 43, sample, ["198.51.100.10"]));
        Assert.Empty(await DrainAsync(engine));
    }

    [Fact]
    public async Task HandleBehavior_WithoutAFileSubmitsOnlyEligibleIndicators()
    {
        using var env = new TestEnv();
        using var engine = new PersonalAvEngine(startDispatcher: false);

        engine.HandleBehavior(new BehaviorEvent(BehaviorRule.DnsAnomaly, "svc", 7, Path.Combine(env.Home, "gone.exe"),
            RelatedIps: ["203.0.113.66"], RelatedDomains: ["c2-server.test"]));

        var results = await DrainAsync(engine);
        Assert.DoesNotContain(results, r => r.IndicatorType == IndicatorType.FileHash);
        // DnsAnomaly sends IPs only where a provider has no DnsAnomaly entry.
        Assert.Equal(["metadefender", "abuseipdb"], results.Where(r => r.IndicatorType == IndicatorType.Ip).Select(r => r.ProviderId));
        Assert.Contains(results, r => r is { ProviderId: "otx", Value: "c2-server.test" });
    }

    private static async Task<List<CloudCheckResult>> DrainAsync(PersonalAvEngine engine)
    {
        var results = new List<CloudCheckResult>();
        engine.Dispatcher.CheckCompleted += results.Add;
        await engine.Dispatcher.DrainOnceAsync();
        engine.Dispatcher.CheckCompleted -= results.Add;
        return results;
    }
}
