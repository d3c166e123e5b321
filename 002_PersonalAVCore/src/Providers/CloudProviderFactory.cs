/*
 * Builds the set of all nine cloud providers, keyed by provider id. Each provider gets the API key
 * stored under that same id in apiKeys, and all of them share one HttpClient.
 */
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public static class CloudProviderFactory
{
    public static IReadOnlyDictionary<string, ICloudProvider> Build(
        IReadOnlyDictionary<string, string?> apiKeys,
        HttpClient? http = null)
    {
        // Without a caller-supplied client, one client with a 30-second timeout is created here
        // and shared by every provider, so each request they make is cut off after 30 seconds. A
        // client passed in keeps its own timeout.
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The dictionary keys double as API-key names. A missing key gives null, which the
        // providers turn into a Skipped result.
        return new Dictionary<string, ICloudProvider>
        {
            ["virustotal"] = new VirusTotalProvider(http, apiKeys.GetValueOrDefault("virustotal")),
            ["kaspersky_opentip"] = new OpenTipProvider(http, apiKeys.GetValueOrDefault("kaspersky_opentip")),
            ["otx"] = new OtxProvider(http, apiKeys.GetValueOrDefault("otx")),
            ["metadefender"] = new MetaDefenderProvider(http, apiKeys.GetValueOrDefault("metadefender")),
            ["hybrid_analysis"] = new HybridAnalysisProvider(http, apiKeys.GetValueOrDefault("hybrid_analysis")),
            ["malwarebazaar"] = new MalwareBazaarProvider(http, apiKeys.GetValueOrDefault("malwarebazaar")),
            ["threatfox"] = new ThreatFoxProvider(http, apiKeys.GetValueOrDefault("threatfox")),
            ["urlhaus"] = new UrlhausProvider(http, apiKeys.GetValueOrDefault("urlhaus")),
            ["abuseipdb"] = new AbuseIpDbProvider(http, apiKeys.GetValueOrDefault("abuseipdb"))
        };
    }
}
