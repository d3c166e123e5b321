using System.Net;
using System.Text.Json;

namespace PersonalAV.Core.Providers;

/// <summary>
/// Shared HTTP handling of the cloud providers: the Retry-After delay of a 429 answer, and one
/// send that turns a service's answer into JSON.
/// </summary>
internal static class HttpRetry
{
    /// <summary>
    /// The Retry-After delay in seconds, given as a delay or as a date (less now); without the
    /// header, the fallback.
    /// </summary>
    public static double ParseRetryAfter(HttpResponseMessage resp, double fallbackSeconds)
    {
        var retryAfter = resp.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
            return delta.TotalSeconds;
        if (retryAfter?.Date is { } date)
            return Math.Max(0, (date - DateTimeOffset.UtcNow).TotalSeconds);
        return fallbackSeconds;
    }

    /// <summary>
    /// Sends the request and parses the JSON answer. A 429 throws RateLimitException; a 404 gives
    /// null where the service answers 404 for an indicator it doesn't know; any other failure
    /// status throws.
    /// </summary>
    public static async Task<JsonDocument?> SendForJsonAsync(
        HttpClient http,
        HttpRequestMessage req,
        bool notFoundIsUnknown,
        CancellationToken cancellationToken)
    {
        using var resp = await http.SendAsync(req, cancellationToken);
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new RateLimitException(ParseRetryAfter(resp, 60), "rate limited");
        if (notFoundIsUnknown && resp.StatusCode == HttpStatusCode.NotFound)
            return null;
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
    }
}
