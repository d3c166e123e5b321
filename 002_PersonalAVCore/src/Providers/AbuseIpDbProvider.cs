/*
 * Checks an IP address against AbuseIPDB's check endpoint and turns the returned abuse confidence
 * score into a verdict. CheckAsync returns a Skipped result without any request when no API key is
 * set or the indicator is not an IP. HTTP 429 becomes a RateLimitException whose delay comes from
 * HttpRetry.ParseRetryAfter, given 60. Any other non-success status throws from
 * EnsureSuccessStatusCode.
 */
using System.Net;
using System.Text.Json;
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public sealed class AbuseIpDbProvider : ICloudProvider
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;

    public AbuseIpDbProvider(HttpClient http, string? apiKey)
    {
        _http = http;
        _apiKey = apiKey;
    }

    public string ProviderId => "abuseipdb";

    public async Task<CloudCheckResult> CheckAsync(CloudCheckRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            return Skip(request, "API key not configured");
        if (request.IndicatorType != IndicatorType.Ip)
            return Skip(request, "AbuseIPDB only supports IP addresses");

        // The value is escaped, so characters such as the colons in an IPv6 address stay inside
        // the query. maxAgeInDays=90 limits the reports AbuseIPDB weighs to the last 90 days.
        var url = $"https://api.abuseipdb.com/api/v2/check?ipAddress={Uri.EscapeDataString(request.Value)}&maxAgeInDays=90";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("Key", _apiKey);
        req.Headers.Add("Accept", "application/json");
        using var resp = await _http.SendAsync(req, cancellationToken);
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new RateLimitException(HttpRetry.ParseRetryAfter(resp, 60), "rate limited");
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // A missing data or abuseConfidenceScore property, or a non-integer score, throws instead
        // of producing a result.
        var score = doc.RootElement.GetProperty("data").GetProperty("abuseConfidenceScore").GetInt32();
        // Both bounds are inclusive. For example, 80 gives Malicious, 75 gives Malicious, 50 gives
        // Suspicious, 25 gives Suspicious and 24 gives Clean.
        var verdict = score >= 75 ? Verdict.Malicious : score >= 25 ? Verdict.Suspicious : Verdict.Clean;
        return new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, verdict, $"Abuse confidence {score}%");
    }

    /// <summary>
    /// The detail is empty and the reason goes in the last argument.
    /// </summary>
    private CloudCheckResult Skip(CloudCheckRequest request, string reason) =>
        new(ProviderId, request.IndicatorType, request.Value, Verdict.Skipped, "", reason);
}
