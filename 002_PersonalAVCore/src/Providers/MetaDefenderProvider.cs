using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public sealed class MetaDefenderProvider : ICloudProvider
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;

    public MetaDefenderProvider(HttpClient http, string? apiKey)
    {
        _http = http;
        _apiKey = apiKey;
    }

    public string ProviderId => "metadefender";

    public async Task<CloudCheckResult> CheckAsync(CloudCheckRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            return Skip(request, "API key not configured");
        var kind = request.IndicatorType switch
        {
            IndicatorType.FileHash => "hash",
            IndicatorType.Ip => "ip",
            IndicatorType.Domain => "domain",
            IndicatorType.Url => "url",
            _ => null,
        };
        if (kind is null)
            return Skip(request, $"MetaDefender cannot check {request.IndicatorType}");

        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"https://api.metadefender.com/v4/{kind}/{Uri.EscapeDataString(request.Value)}");
        req.Headers.Add("apikey", _apiKey);
        using var doc = await HttpRetry.SendForJsonAsync(_http, req, notFoundIsUnknown: true, cancellationToken);
        if (doc is null)
            return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, Verdict.Unknown, "Not known to MetaDefender");

        if (request.IndicatorType == IndicatorType.FileHash)
        {
            var scan = doc.RootElement.GetProperty("scan_results");
            var detected = scan.GetProperty("total_detected_avs").GetInt32();
            var total = scan.GetProperty("total_avs").GetInt32();
            // The overall result: 1 infected, 2 suspicious, 0 no threat; other codes (not scanned,
            // failed and the like) say nothing.
            var verdict = scan.GetProperty("scan_all_result_i").GetInt32() switch
            {
                1 => Verdict.Malicious,
                2 => Verdict.Suspicious,
                0 => Verdict.Clean,
                _ => Verdict.Unknown,
            };
            return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, verdict,
                $"{detected}/{total} engines flagged");
        }

        // IPs, domains and URLs are judged by how many reputation sources list them.
        var detectedBy = doc.RootElement.GetProperty("lookup_results").GetProperty("detected_by").GetInt32();
        return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value,
            detectedBy > 0 ? Verdict.Malicious : Verdict.Clean, $"Detected by {detectedBy} sources");
    }

    private CloudCheckResult Skip(CloudCheckRequest request, string reason) =>
        new(ProviderId, request.IndicatorType, request.Value, Verdict.Skipped, "", reason);
}
