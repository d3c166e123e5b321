using System.Text;
using System.Text.Json;
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public sealed class ThreatFoxProvider : ICloudProvider
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;

    public ThreatFoxProvider(HttpClient http, string? apiKey)
    {
        _http = http;
        _apiKey = apiKey;
    }

    public string ProviderId => "threatfox";

    public async Task<CloudCheckResult> CheckAsync(CloudCheckRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            return Skip(request, "API key not configured");
        // A hash has its own search; URLs, domains and IPs are all IOCs.
        object? query = request.IndicatorType switch
        {
            IndicatorType.FileHash => new { query = "search_hash", hash = request.Value },
            IndicatorType.Url or IndicatorType.Domain or IndicatorType.Ip => new { query = "search_ioc", search_term = request.Value },
            _ => null,
        };
        if (query is null)
            return Skip(request, $"ThreatFox cannot check {request.IndicatorType}");

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://threatfox-api.abuse.ch/api/v1/")
        {
            Content = new StringContent(JsonSerializer.Serialize(query), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("Auth-Key", _apiKey);
        using var doc = (await HttpRetry.SendForJsonAsync(_http, req, notFoundIsUnknown: false, cancellationToken))!;
        var status = doc.RootElement.GetProperty("query_status").GetString();
        // A listed IOC is malicious; no_result or any other status says nothing.
        if (status != "ok")
            return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, Verdict.Unknown, $"ThreatFox: {status}");
        var ioc = doc.RootElement.GetProperty("data")[0];
        return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, Verdict.Malicious,
            $"{ioc.GetProperty("malware_printable").GetString()} ({ioc.GetProperty("threat_type").GetString()})");
    }

    private CloudCheckResult Skip(CloudCheckRequest request, string reason) =>
        new(ProviderId, request.IndicatorType, request.Value, Verdict.Skipped, "", reason);
}
