using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public sealed class OpenTipProvider : ICloudProvider
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;

    public OpenTipProvider(HttpClient http, string? apiKey)
    {
        _http = http;
        _apiKey = apiKey;
    }

    public string ProviderId => "kaspersky_opentip";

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
            return Skip(request, $"Kaspersky OpenTIP cannot check {request.IndicatorType}");

        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"https://opentip.kaspersky.com/api/v1/search/{kind}?request={Uri.EscapeDataString(request.Value)}");
        req.Headers.Add("x-api-key", _apiKey);
        using var doc = (await HttpRetry.SendForJsonAsync(_http, req, notFoundIsUnknown: false, cancellationToken))!;
        var zone = doc.RootElement.GetProperty("Zone").GetString();
        // Red is malicious, Orange and Yellow suspicious, Green clean; Grey or any other zone is
        // not known.
        var verdict = zone switch
        {
            "Red" => Verdict.Malicious,
            "Orange" or "Yellow" => Verdict.Suspicious,
            "Green" => Verdict.Clean,
            _ => Verdict.Unknown,
        };
        return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, verdict, $"OpenTIP zone {zone}");
    }

    private CloudCheckResult Skip(CloudCheckRequest request, string reason) =>
        new(ProviderId, request.IndicatorType, request.Value, Verdict.Skipped, "", reason);
}
