// Stand-in for the nine cloud reputation services the engine asks (VirusTotal, Kaspersky OpenTIP,
// AlienVault OTX, MetaDefender, MalwareBazaar, ThreatFox, URLhaus, AbuseIPDB, Hybrid Analysis),
// which can't be reached from these machines. Hand it to CloudProviderFactory.Build through an
// HttpClient; it sends nothing over the network.
using System.Buffers.Text;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Web;

namespace ThreatIntel;

/// <summary>
/// Answers each service's requests in that service's own answer shape, by looking the indicator
/// up in a data file of known indicators. A request without the service's key header (or with
/// another key than the one the data names) gets 401; past a service's request budget for its
/// window, 429 with Retry-After.
/// </summary>
public sealed class ThreatIntelHandler : HttpMessageHandler
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly Dictionary<string, ServiceSettings> _services;
    private readonly List<Indicator> _indicators;
    private readonly Dictionary<string, (DateTime Start, int Count)> _windows = new();

    /// <summary>Reads the data file; without one, indicators.json beside this assembly.</summary>
    public ThreatIntelHandler(string? dataFile = null)
    {
        var path = dataFile ?? Path.Combine(AppContext.BaseDirectory, "indicators.json");
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Web)!;
        _services = data.Services ?? new();
        _indicators = data.Indicators ?? new();
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        var (service, keyHeader) = uri.Host switch
        {
            "www.virustotal.com" => ("virustotal", "x-apikey"),
            "opentip.kaspersky.com" => ("kaspersky_opentip", "x-api-key"),
            "otx.alienvault.com" => ("otx", "X-OTX-API-KEY"),
            "api.metadefender.com" => ("metadefender", "apikey"),
            "mb-api.abuse.ch" => ("malwarebazaar", "Auth-Key"),
            "threatfox-api.abuse.ch" => ("threatfox", "Auth-Key"),
            "urlhaus-api.abuse.ch" => ("urlhaus", "Auth-Key"),
            "api.abuseipdb.com" => ("abuseipdb", "Key"),
            "www.hybrid-analysis.com" => ("hybrid_analysis", "api-key"),
            _ => throw new HttpRequestException($"No such host is known: {uri.Host}"),
        };
        var settings = _services.GetValueOrDefault(service) ?? new ServiceSettings();
        if (!request.Headers.TryGetValues(keyHeader, out var keys)
            || (settings.ApiKey is { } expected && keys.FirstOrDefault() != expected))
            return Answer(HttpStatusCode.Unauthorized, new { error = "Invalid API key" });

        if (Spend(service, settings) is { } waitSeconds)
        {
            var limited = Answer(HttpStatusCode.TooManyRequests, new { error = "Quota exceeded" });
            limited.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(waitSeconds));
            return limited;
        }

        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        var query = HttpUtility.ParseQueryString(uri.Query);
        return service switch
        {
            "virustotal" => VirusTotal(segments),
            "kaspersky_opentip" => OpenTip(segments[^1], query["request"]),
            "otx" => Otx(segments),
            "metadefender" => MetaDefender(segments),
            "malwarebazaar" => MalwareBazaar(HttpUtility.ParseQueryString(body)),
            "threatfox" => ThreatFox(JsonDocument.Parse(body).RootElement),
            "urlhaus" => Urlhaus(HttpUtility.ParseQueryString(body)["url"]),
            "abuseipdb" => AbuseIpDb(query["ipAddress"]),
            _ => HybridAnalysis(query["hash"]),
        };
    }

    /// <summary>Counts a request against the service's budget; past it, the seconds to wait.</summary>
    private double? Spend(string service, ServiceSettings settings)
    {
        if (settings.Budget is not { } budget)
            return null;
        lock (_windows)
        {
            var now = DateTime.UtcNow;
            var (start, count) = _windows.GetValueOrDefault(service, (now, 0));
            // A fixed window: the budget is whole again once the window has run out.
            if ((now - start).TotalSeconds >= settings.WindowSeconds)
                (start, count) = (now, 0);
            if (count >= budget)
                return Math.Max(1, Math.Ceiling(settings.WindowSeconds - (now - start).TotalSeconds));
            _windows[service] = (start, count + 1);
            return null;
        }
    }

    // GET /api/v3/{files|urls|domains|ip_addresses}/{id}; a URL's id is its URL-safe base64.
    private HttpResponseMessage VirusTotal(string[] segments)
    {
        var (type, value) = segments[2] switch
        {
            "files" => ("hash", segments[3]),
            "urls" => ("url", Encoding.UTF8.GetString(Base64Url.DecodeFromChars(segments[3]))),
            "domains" => ("domain", segments[3]),
            _ => ("ip", segments[3]),
        };
        if (Find(type, value) is not { } found)
            return Answer(HttpStatusCode.NotFound, new { error = new { code = "NotFoundError" } });
        var (malicious, suspicious, harmless, undetected) = found.Verdict switch
        {
            "malicious" => (45, 2, 0, 23),
            "suspicious" => (1, 2, 5, 62),
            _ => (0, 0, 60, 10),
        };
        return Answer(HttpStatusCode.OK, new
        {
            data = new { attributes = new { last_analysis_stats = new { malicious, suspicious, harmless, undetected } } },
        });
    }

    // GET /api/v1/search/{hash|ip|domain|url}?request=value; an unknown indicator is Grey.
    private HttpResponseMessage OpenTip(string kind, string? value)
    {
        var zone = Find(kind, value)?.Verdict switch
        {
            "malicious" => "Red",
            "suspicious" => "Yellow",
            "clean" => "Green",
            _ => "Grey",
        };
        return Answer(HttpStatusCode.OK, new { Zone = zone });
    }

    // GET /api/v1/indicators/{file|IPv4|IPv6|domain|url}/{value}/general.
    private HttpResponseMessage Otx(string[] segments)
    {
        var type = segments[3] switch { "file" => "hash", "IPv4" or "IPv6" => "ip", var other => other };
        var value = Uri.UnescapeDataString(string.Join('/', segments[4..^1]));
        if (Find(type, value) is not { } found)
            return Answer(HttpStatusCode.NotFound, new { detail = "Not found" });
        var count = found.Verdict switch { "malicious" => 3, "suspicious" => 1, _ => 0 };
        return Answer(HttpStatusCode.OK, new { pulse_info = new { count } });
    }

    // GET /v4/{hash|ip|domain|url}/{value}.
    private HttpResponseMessage MetaDefender(string[] segments)
    {
        var value = Uri.UnescapeDataString(string.Join('/', segments[2..]));
        if (Find(segments[1], value) is not { } found)
            return Answer(HttpStatusCode.NotFound, new { error = new { code = 404003, messages = new[] { "Not found" } } });
        if (segments[1] != "hash")
            return Answer(HttpStatusCode.OK, new { lookup_results = new { detected_by = found.Verdict switch { "malicious" => 5, "suspicious" => 1, _ => 0 } } });
        var (result, detected) = found.Verdict switch { "malicious" => (1, 28), "suspicious" => (2, 3), _ => (0, 0) };
        return Answer(HttpStatusCode.OK, new
        {
            scan_results = new { scan_all_result_i = result, total_detected_avs = detected, total_avs = 36 },
        });
    }

    // POST /api/v1/ with form query=get_info&hash=…; only malware samples are known.
    private HttpResponseMessage MalwareBazaar(NameValueCollection form)
    {
        if (form["query"] != "get_info")
            return Answer(HttpStatusCode.OK, new { query_status = "unknown_query" });
        return Find("hash", form["hash"]) is { Verdict: "malicious" } found
            ? Answer(HttpStatusCode.OK, new { query_status = "ok", data = new[] { new { sha256_hash = found.Value, signature = found.Name } } })
            : Answer(HttpStatusCode.OK, new { query_status = "hash_not_found" });
    }

    // POST /api/v1/ with JSON {"query":"search_hash","hash":…} or {"query":"search_ioc","search_term":…}.
    private HttpResponseMessage ThreatFox(JsonElement body)
    {
        var found = body.GetProperty("query").GetString() switch
        {
            "search_hash" => Find("hash", body.GetProperty("hash").GetString()),
            "search_ioc" => _indicators.FirstOrDefault(i =>
                i.Type != "hash" && string.Equals(i.Value, body.GetProperty("search_term").GetString(), StringComparison.OrdinalIgnoreCase)),
            _ => null,
        };
        if (found is not { Verdict: "malicious" })
            return Answer(HttpStatusCode.OK, new { query_status = "no_result", data = "Your search did not yield any results" });
        var threatType = found.Type switch { "hash" => "payload", "url" => "payload_delivery", _ => "botnet_cc" };
        return Answer(HttpStatusCode.OK, new
        {
            query_status = "ok",
            data = new[] { new { ioc = found.Value, malware_printable = found.Name, threat_type = threatType } },
        });
    }

    // POST /v1/url/ with form url=…; only malware URLs are known.
    private HttpResponseMessage Urlhaus(string? url) =>
        Find("url", url) is { Verdict: "malicious" } found
            ? Answer(HttpStatusCode.OK, new { query_status = "ok", url = found.Value, url_status = "online", threat = "malware_download" })
            : Answer(HttpStatusCode.OK, new { query_status = "no_results" });

    // GET /api/v2/check?ipAddress=…; every address has a score, 0 for one nobody reported.
    private HttpResponseMessage AbuseIpDb(string? ip)
    {
        var score = Find("ip", ip)?.Verdict switch { "malicious" => 100, "suspicious" => 50, _ => 0 };
        return Answer(HttpStatusCode.OK, new { data = new { ipAddress = ip, abuseConfidenceScore = score } });
    }

    // GET /api/v2/search/hash?hash=…; an array of sandbox reports, empty for an unknown hash.
    private HttpResponseMessage HybridAnalysis(string? hash)
    {
        var found = Find("hash", hash);
        if (found is null)
            return Answer(HttpStatusCode.OK, Array.Empty<object>());
        var verdict = found.Verdict == "clean" ? "no specific threat" : found.Verdict;
        return Answer(HttpStatusCode.OK, new[] { new { sha256 = found.Value, verdict } });
    }

    private Indicator? Find(string type, string? value) =>
        _indicators.FirstOrDefault(i => i.Type == type && string.Equals(i.Value, value, StringComparison.OrdinalIgnoreCase));

    private static HttpResponseMessage Answer(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    private sealed record Indicator(string Type, string Value, string Verdict, string Name);

    private sealed record ServiceSettings(int? Budget = null, double WindowSeconds = 60, string? ApiKey = null);

    private sealed record Data(Dictionary<string, ServiceSettings>? Services, List<Indicator>? Indicators);
}
