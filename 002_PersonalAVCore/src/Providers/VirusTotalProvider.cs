using System.Buffers.Text;
using System.Text;
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public sealed class VirusTotalProvider : ICloudProvider
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;

    public VirusTotalProvider(HttpClient http, string? apiKey)
    {
        _http = http;
        _apiKey = apiKey;
    }

    public string ProviderId => "virustotal";

    public async Task<CloudCheckResult> CheckAsync(CloudCheckRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            return Skip(request, "API key not configured");
        var path = request.IndicatorType switch
        {
            IndicatorType.FileHash => $"files/{Uri.EscapeDataString(request.Value)}",
            // A URL is looked up by its id: the URL in URL-safe base64 without '=' padding.
            IndicatorType.Url => $"urls/{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(request.Value))}",
            IndicatorType.Domain => $"domains/{Uri.EscapeDataString(request.Value)}",
            IndicatorType.Ip => $"ip_addresses/{Uri.EscapeDataString(request.Value)}",
            _ => null,
        };
        if (path is null)
            return Skip(request, $"VirusTotal cannot check {request.IndicatorType}");

        using var req = new HttpRequestMessage(HttpMethod.Get, "https://www.virustotal.com/api/v3/" + path);
        req.Headers.Add("x-apikey", _apiKey);
        // A 404 means VirusTotal has never seen the indicator.
        using var doc = await HttpRetry.SendForJsonAsync(_http, req, notFoundIsUnknown: true, cancellationToken);
        if (doc is null)
            return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, Verdict.Unknown, "Not known to VirusTotal");

        var stats = doc.RootElement.GetProperty("data").GetProperty("attributes").GetProperty("last_analysis_stats");
        var malicious = stats.GetProperty("malicious").GetInt32();
        var suspicious = stats.GetProperty("suspicious").GetInt32();
        var total = malicious + suspicious + stats.GetProperty("harmless").GetInt32() + stats.GetProperty("undetected").GetInt32();
        // Three or more malicious engines make it Malicious; any single malicious or suspicious
        // engine makes it Suspicious.
        var verdict = malicious >= 3 ? Verdict.Malicious
            : malicious + suspicious > 0 ? Verdict.Suspicious
            : Verdict.Clean;
        return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, verdict,
            $"{malicious}/{total} engines flagged");
    }

    private CloudCheckResult Skip(CloudCheckRequest request, string reason) =>
        new(ProviderId, request.IndicatorType, request.Value, Verdict.Skipped, "", reason);
}
