/*
 * Searches Hybrid Analysis for a file hash and folds every returned sandbox report into one
 * verdict. Requests are skipped when no API key is set or the indicator is not a file hash. HTTP
 * 429 throws a RateLimitException with a fixed 60-second delay, and no Retry-After header is read.
 * A root that is not an array, or an empty array, gives Unknown rather than Clean.
 */
using System.Net;
using System.Text.Json;
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public sealed class HybridAnalysisProvider : ICloudProvider
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;

    public HybridAnalysisProvider(HttpClient http, string? apiKey)
    {
        _http = http;
        _apiKey = apiKey;
    }

    public string ProviderId => "hybrid_analysis";

    public async Task<CloudCheckResult> CheckAsync(CloudCheckRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            return Skip(request, "API key not configured");
        if (request.IndicatorType != IndicatorType.FileHash)
            return Skip(request, "Hybrid Analysis only supports file hash search");

        // Escaping keeps the hash as a single query value.
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"https://www.hybrid-analysis.com/api/v2/search/hash?hash={Uri.EscapeDataString(request.Value)}");
        req.Headers.Add("api-key", _apiKey);
        req.Headers.Add("User-Agent", "PersonalAV");
        req.Headers.Add("Accept", "application/json");
        using var resp = await _http.SendAsync(req, cancellationToken);
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new RateLimitException(60);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
            return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, Verdict.Unknown, "No Hybrid Analysis reports");

        var isMalicious = false;
        var isSuspicious = false;
        // A report without a verdict property is skipped. Numeric verdicts of 5 or more mean
        // malicious and exactly 4 means suspicious; other numbers change nothing. The string forms
        // are compared case-sensitively, so "Malicious" matches nothing.
        foreach (var el in root.EnumerateArray())
        {
            if (!el.TryGetProperty("verdict", out var verdictEl))
                continue;
            // A numeric verdict that does not fit an Int32, such as 4.5, makes GetInt32 throw a
            // FormatException.
            if (verdictEl.ValueKind == JsonValueKind.Number && verdictEl.GetInt32() >= 5)
                isMalicious = true;
            if (verdictEl.ValueKind == JsonValueKind.Number && verdictEl.GetInt32() == 4)
                isSuspicious = true;
            if (verdictEl.ValueKind == JsonValueKind.String && verdictEl.GetString() == "malicious")
                isMalicious = true;
            if (verdictEl.ValueKind == JsonValueKind.String && verdictEl.GetString() == "suspicious")
                isSuspicious = true;
        }

        // Malicious in any report wins over everything else, and Suspicious applies only when no
        // report is malicious. For example, reports with verdicts 4, none and 2 give Suspicious.
        // If no report matches, the result is Clean. The count in the detail includes the skipped
        // reports.
        var verdict = isMalicious ? Verdict.Malicious : isSuspicious ? Verdict.Suspicious : Verdict.Clean;
        return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, verdict,
            $"{root.GetArrayLength()} sandbox report(s)");
    }

    private CloudCheckResult Skip(CloudCheckRequest request, string reason) =>
        new(ProviderId, request.IndicatorType, request.Value, Verdict.Skipped, "", reason);
}
