using PersonalAV.Core.Cloud;
using PersonalAV.Core.Engine;
using PersonalAV.Core.Models;
using PersonalAV.Core.Providers;
using ThreatIntel;

namespace PersonalAV.Core.Tests;

/// <summary>CloudDispatcher over the nine providers, answered by stubs/ThreatIntel.</summary>
public sealed class CloudTests
{
    private const string MaliciousHash = "a7d9f33dd5ebee9a6619f68d60cce7fd4576c59ce320de6009df3b6ff6b1ef02";
    private const string SuspiciousHash = "bd1b6ef86b576008967863faf78e5a9c9e46a855bab778f5e025b6cc820345c6";
    private const string CleanHash = "9d68faf6bd8167455b0b28872a54172c2209dce64c4ecdea331013d1c4c90d4c";
    private const string UnknownHash = "0000000000000000000000000000000000000000000000000000000000000001";
    private const string MalwareUrl = "http://malware-download.test/payload.exe";

    private static readonly Dictionary<string, string?> AllKeys =
        CloudRegistry.CloudProviders.ToDictionary(p => p.ProviderId, p => (string?)"test-key");

    [Theory]
    [InlineData("virustotal", IndicatorType.FileHash, MaliciousHash, Verdict.Malicious)]
    [InlineData("virustotal", IndicatorType.FileHash, SuspiciousHash, Verdict.Suspicious)]
    [InlineData("virustotal", IndicatorType.Url, MalwareUrl, Verdict.Malicious)]
    [InlineData("virustotal", IndicatorType.Ip, "192.0.2.1", Verdict.Unknown)]
    [InlineData("kaspersky_opentip", IndicatorType.Domain, "c2-server.test", Verdict.Malicious)]
    [InlineData("kaspersky_opentip", IndicatorType.FileHash, CleanHash, Verdict.Clean)]
    [InlineData("kaspersky_opentip", IndicatorType.Url, "http://unknown.test/", Verdict.Unknown)]
    [InlineData("otx", IndicatorType.Ip, "2001:db8::66", Verdict.Malicious)]
    [InlineData("otx", IndicatorType.Url, MalwareUrl, Verdict.Malicious)]
    [InlineData("otx", IndicatorType.FileHash, UnknownHash, Verdict.Unknown)]
    [InlineData("metadefender", IndicatorType.FileHash, MaliciousHash, Verdict.Malicious)]
    [InlineData("metadefender", IndicatorType.FileHash, SuspiciousHash, Verdict.Suspicious)]
    [InlineData("metadefender", IndicatorType.Url, MalwareUrl, Verdict.Malicious)]
    [InlineData("metadefender", IndicatorType.Ip, "198.51.100.10", Verdict.Clean)]
    [InlineData("metadefender", IndicatorType.Domain, "unknown.test", Verdict.Unknown)]
    [InlineData("malwarebazaar", IndicatorType.FileHash, MaliciousHash, Verdict.Malicious)]
    [InlineData("malwarebazaar", IndicatorType.FileHash, CleanHash, Verdict.Unknown)]
    [InlineData("threatfox", IndicatorType.FileHash, MaliciousHash, Verdict.Malicious)]
    [InlineData("threatfox", IndicatorType.Ip, "203.0.113.66", Verdict.Malicious)]
    [InlineData("threatfox", IndicatorType.Domain, "unknown.test", Verdict.Unknown)]
    [InlineData("urlhaus", IndicatorType.Url, MalwareUrl, Verdict.Malicious)]
    [InlineData("urlhaus", IndicatorType.Url, "http://unknown.test/", Verdict.Unknown)]
    [InlineData("abuseipdb", IndicatorType.Ip, "203.0.113.66", Verdict.Malicious)]
    [InlineData("abuseipdb", IndicatorType.Ip, "198.51.100.10", Verdict.Clean)]
    [InlineData("hybrid_analysis", IndicatorType.FileHash, MaliciousHash, Verdict.Malicious)]
    [InlineData("hybrid_analysis", IndicatorType.FileHash, UnknownHash, Verdict.Unknown)]
    public async Task EachProviderGivesTheServicesVerdict(string providerId, IndicatorType type, string value, Verdict expected)
    {
        using var dispatcher = Dispatcher(AllKeys);
        dispatcher.Submit(new CloudCheckRequest(type, value));

        var result = Assert.Single(await DrainAsync(dispatcher, providerId));

        Assert.Equal((expected, value), (result.Verdict, result.Value));
    }

    [Fact]
    public async Task AProviderWithoutAKeyIsSkipped()
    {
        using var dispatcher = Dispatcher(new Dictionary<string, string?> { ["abuseipdb"] = " " });
        dispatcher.Submit(new CloudCheckRequest(IndicatorType.Ip, "203.0.113.66"));

        var results = await DrainAsync(dispatcher);

        Assert.Equal(6, results.Count);
        Assert.All(results, r => Assert.Equal((Verdict.Skipped, "API key not configured"), (r.Verdict, r.SkippedReason)));
    }

    [Fact]
    public async Task AnIndicatorAProviderCannotCheckIsSkipped()
    {
        var providers = CloudProviderFactory.Build(AllKeys, new HttpClient(new ThreatIntelHandler()));

        foreach (var provider in providers.Values)
        {
            var result = await provider.CheckAsync(new CloudCheckRequest(IndicatorType.FilePath, "/tmp/a.exe"));
            Assert.Equal(Verdict.Skipped, result.Verdict);
            Assert.False(string.IsNullOrEmpty(result.SkippedReason));
        }
    }

    [Fact]
    public async Task RateLimitAnswerPausesTheProviderAndRequeuesTheRequest()
    {
        var data = DataFile("""{"services":{"threatfox":{"budget":1,"windowSeconds":1}}}""");
        using var dispatcher = Dispatcher(new Dictionary<string, string?> { ["threatfox"] = "k" }, data);
        dispatcher.Submit(new CloudCheckRequest(IndicatorType.Domain, "one.test"));
        dispatcher.Submit(new CloudCheckRequest(IndicatorType.Domain, "two.test"));

        Assert.Equal(["one.test"], (await DrainAsync(dispatcher, "threatfox")).Select(r => r.Value));
        // The 429's Retry-After of one second holds the provider back.
        Assert.Empty(await DrainAsync(dispatcher, "threatfox"));
        await Task.Delay(1300);
        Assert.Equal(["two.test"], (await DrainAsync(dispatcher, "threatfox")).Select(r => r.Value));
    }

    [Fact]
    public async Task AFailedRequestIsReportedAsError()
    {
        var data = DataFile("""{"services":{"urlhaus":{"apiKey":"the-right-key"}}}""");
        using var dispatcher = Dispatcher(new Dictionary<string, string?> { ["urlhaus"] = "a-wrong-key" }, data);
        dispatcher.Submit(new CloudCheckRequest(IndicatorType.Url, MalwareUrl));

        var result = Assert.Single(await DrainAsync(dispatcher, "urlhaus"));

        Assert.Equal(Verdict.Error, result.Verdict);
        Assert.Contains("401", result.Detail);
    }

    [Fact]
    public async Task ACompletedCheckIsNotSentAgain()
    {
        using var dispatcher = Dispatcher(AllKeys);
        var request = new CloudCheckRequest(IndicatorType.Url, MalwareUrl);
        dispatcher.Submit(request);
        Assert.Equal(6, (await DrainAsync(dispatcher)).Count);

        dispatcher.Submit(request with { Value = MalwareUrl.ToUpperInvariant() });

        Assert.Empty(await DrainAsync(dispatcher));
    }

    [Fact]
    public async Task TheBackgroundWorkerDeliversAVerdictAndDisposeReturns()
    {
        var dispatcher = new CloudDispatcher(
            CloudProviderFactory.Build(AllKeys, new HttpClient(new ThreatIntelHandler())));
        var delivered = new TaskCompletionSource<CloudCheckResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        dispatcher.CheckCompleted += r => { if (r.ProviderId == "virustotal") delivered.TrySetResult(r); };

        dispatcher.Submit(new CloudCheckRequest(IndicatorType.FileHash, MaliciousHash));

        var result = await delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((Verdict.Malicious, MaliciousHash), (result.Verdict, result.Value));
        // The worker is stopped while it waits between passes.
        Assert.Null(Record.Exception(dispatcher.Dispose));
    }

    [Fact]
    public async Task ChecksCutShortByCancellationAreNotReportedAndStayQueued()
    {
        using var cts = new CancellationTokenSource();
        using var dispatcher = new CloudDispatcher(CloudProviderFactory.Build(
            new Dictionary<string, string?> { ["urlhaus"] = "k" }, new HttpClient(new CancelOnSend(cts))), startBackgroundWorker: false);
        dispatcher.Submit(new CloudCheckRequest(IndicatorType.Url, MalwareUrl));
        dispatcher.Submit(new CloudCheckRequest(IndicatorType.Url, "http://unknown.test/"));

        // The first call is cancelled in flight, the second while it waits.
        Assert.Empty(await DrainAsync(dispatcher, "urlhaus", cts.Token));
        Assert.Equal([Verdict.Malicious, Verdict.Unknown],
            (await DrainAsync(dispatcher, "urlhaus")).Select(r => r.Verdict).Order());
    }

    [Fact]
    public async Task ThePerMinuteWindowHoldsARequestBackUntilItFrees()
    {
        using var dispatcher = Dispatcher(new Dictionary<string, string?> { ["virustotal"] = "k" });
        for (var i = 0; i < 5; i++)
            dispatcher.Submit(new CloudCheckRequest(IndicatorType.Domain, $"host{i}.test"));

        // VirusTotal allows four a minute; the fifth stays queued.
        Assert.Equal(4, (await DrainAsync(dispatcher, "virustotal")).Count);
        Assert.Empty(await DrainAsync(dispatcher, "virustotal"));

        var limiter = new ProviderRateLimiter("virustotal", CloudRegistry.VirusTotal.RateLimits);
        for (var t = 0; t < 4; t++)
            Assert.True(limiter.Consume(t));
        Assert.False(limiter.Consume(30));
        Assert.Equal(30, limiter.SecondsUntilAvailable(30));
        // The oldest request leaves the window exactly one minute later.
        Assert.True(limiter.Consume(60));
    }

    [Fact]
    public void RateLimiterAppliesKindQuotasOnlyToTheirKindAndKeepsTheLongestPause()
    {
        var limiter = new ProviderRateLimiter("metadefender", new RateLimits(HashLookupsPerDay: 1));
        Assert.True(limiter.Consume(0, isHashLookup: true));
        Assert.False(limiter.Consume(1, isHashLookup: true));
        Assert.True(limiter.Consume(1));

        limiter.PauseForRateLimit(100, now: 0);
        limiter.PauseForRateLimit(10, now: 5);
        Assert.False(limiter.CanSend(99));
        Assert.True(limiter.CanSend(100));
    }

    [Theory]
    [InlineData(IndicatorType.Ip, BehaviorRule.DnsAnomaly, false, false, "metadefender abuseipdb")]
    [InlineData(IndicatorType.Domain, BehaviorRule.C2BeaconPattern, false, false, "virustotal kaspersky_opentip otx metadefender threatfox")]
    [InlineData(IndicatorType.FileHash, null, true, false, "virustotal metadefender hybrid_analysis")]
    [InlineData(IndicatorType.FileHash, BehaviorRule.ProcessInjection, true, false, "virustotal metadefender hybrid_analysis")]
    [InlineData(IndicatorType.FileHash, null, false, true, "malwarebazaar")]
    [InlineData(IndicatorType.FilePath, null, false, false, "")]
    public void EligibleProvidersFollowRuleUploadAndSampleNeeds(
        IndicatorType type, BehaviorRule? rule, bool upload, bool sample, string expected)
    {
        var eligible = CloudRegistry.EligibleCloudProviders(type, rule, upload, sample);

        Assert.Equal(expected, string.Join(' ', eligible.Select(p => p.ProviderId)));
    }

    private static CloudDispatcher Dispatcher(IReadOnlyDictionary<string, string?> keys, string? dataFile = null) =>
        new(CloudProviderFactory.Build(keys, new HttpClient(new ThreatIntelHandler(dataFile))), startBackgroundWorker: false);

    private static string DataFile(string json)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>Cancels a pass's token as its request goes out, as Dispose does during a call.</summary>
    private sealed class CancelOnSend(CancellationTokenSource cts) : DelegatingHandler(new ThreatIntelHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            cts.Cancel();
            cancellationToken.ThrowIfCancellationRequested();
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>One pass of the dispatcher; the results it raised, or those of one provider.</summary>
    private static async Task<List<CloudCheckResult>> DrainAsync(
        CloudDispatcher dispatcher, string? providerId = null, CancellationToken cancellationToken = default)
    {
        var results = new List<CloudCheckResult>();
        dispatcher.CheckCompleted += results.Add;
        await dispatcher.DrainOnceAsync(cancellationToken);
        dispatcher.CheckCompleted -= results.Add;
        return results.Where(r => providerId is null || r.ProviderId == providerId).ToList();
    }
}
