using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public sealed class UrlhausProvider : ICloudProvider
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;

    public UrlhausProvider(HttpClient http, string? apiKey)
    {
        _http = http;
        _apiKey = apiKey;
    }

    public string ProviderId => "urlhaus";

    public async Task<CloudCheckResult> CheckAsync(CloudCheckRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            return Skip(request, "API key not configured");
        if (request.IndicatorType != IndicatorType.Url)
            return Skip(request, "URLhaus only supports URLs");

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://urlhaus-api.abuse.ch/v1/url/")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["url"] = request.Value }),
        };
        req.Headers.Add("Auth-Key", _apiKey);
        using var doc = (await HttpRetry.SendForJsonAsync(_http, req, notFoundIsUnknown: false, cancellationToken))!;
        var root = doc.RootElement;
        var status = root.GetProperty("query_status").GetString();
        // A URL URLhaus lists is a malware URL; no_results or any other status says nothing.
        if (status != "ok")
            return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, Verdict.Unknown, $"URLhaus: {status}");
        return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, Verdict.Malicious,
            $"URLhaus: {root.GetProperty("threat").GetString()} ({root.GetProperty("url_status").GetString()})");
    }

    private CloudCheckResult Skip(CloudCheckRequest request, string reason) =>
        new(ProviderId, request.IndicatorType, request.Value, Verdict.Skipped, "", reason);
}
