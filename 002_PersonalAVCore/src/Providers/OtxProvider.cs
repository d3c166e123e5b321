using System.Net;
using System.Net.Sockets;
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public sealed class OtxProvider : ICloudProvider
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;

    public OtxProvider(HttpClient http, string? apiKey)
    {
        _http = http;
        _apiKey = apiKey;
    }

    public string ProviderId => "otx";

    public async Task<CloudCheckResult> CheckAsync(CloudCheckRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            return Skip(request, "API key not configured");
        var section = request.IndicatorType switch
        {
            IndicatorType.FileHash => "file",
            // A v6 address has a section of its own.
            IndicatorType.Ip => IPAddress.TryParse(request.Value, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6
                ? "IPv6"
                : "IPv4",
            IndicatorType.Domain => "domain",
            IndicatorType.Url => "url",
            _ => null,
        };
        if (section is null)
            return Skip(request, $"AlienVault OTX cannot check {request.IndicatorType}");

        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"https://otx.alienvault.com/api/v1/indicators/{section}/{Uri.EscapeDataString(request.Value)}/general");
        req.Headers.Add("X-OTX-API-KEY", _apiKey);
        using var doc = await HttpRetry.SendForJsonAsync(_http, req, notFoundIsUnknown: true, cancellationToken);
        var pulses = doc?.RootElement.GetProperty("pulse_info").GetProperty("count").GetInt32() ?? 0;
        // Being in any pulse is a report of malice; no pulse says nothing either way.
        return pulses > 0
            ? new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, Verdict.Malicious, $"in {pulses} OTX pulses")
            : new CloudCheckResult(ProviderId, request.IndicatorType, request.Value, Verdict.Unknown, "in no OTX pulses");
    }

    private CloudCheckResult Skip(CloudCheckRequest request, string reason) =>
        new(ProviderId, request.IndicatorType, request.Value, Verdict.Skipped, "", reason);
}
