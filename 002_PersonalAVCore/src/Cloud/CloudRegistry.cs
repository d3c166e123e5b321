/*
 * Holds a fixed, read-only catalogue of threat-intelligence providers, each built once from its
 * identifier, display name, capabilities, rate limits and an optional map from behavior rules to
 * the indicator types worth sending for that rule. AllProviders lists every spec, and
 * CloudProviders is derived from it by dropping those whose capabilities are marked local.
 * EligibleCloudProviders walks CloudProviders and keeps a provider only if it accepts the
 * indicator type, meets any upload or sample-download requirement, and does not exclude the
 * indicator for the given behavior rule. GetProvider and SupportsIndicator are lookups over the
 * same specs.
 */
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Cloud;

public static class CloudRegistry
{
    /// <summary>
    /// These sets come before the provider properties because static initializers run in textual
    /// order, so a spec built earlier would capture null. One set instance is handed to several
    /// specs, so changing it would change what all of them accept.
    /// </summary>
    private static readonly HashSet<IndicatorType> HashUrlDomainIp = new()
    {
        IndicatorType.FileHash, IndicatorType.Url, IndicatorType.Domain, IndicatorType.Ip,
    };
    private static readonly HashSet<IndicatorType> HashOnly = new() { IndicatorType.FileHash };
    private static readonly HashSet<IndicatorType> UrlOnly = new() { IndicatorType.Url };
    private static readonly HashSet<IndicatorType> IpOnly = new() { IndicatorType.Ip };
    private static readonly HashSet<IndicatorType> FilePathOnly = new() { IndicatorType.FilePath };

    /// <summary>
    /// It accepts only FilePath, so EligibleCloudProviders can match it only for a FilePath lookup.
    /// With no behavior map, a behavior rule never excludes it.
    /// </summary>
    public static CloudProviderSpec ClamAv { get; } = new(
        "clamav", "ClamAV (local)",
        new CloudCapabilities(
            FilePathOnly,
            true, false, false, false, null, false, true,
            "Local signature scan only. No hash reputation API."),
        new RateLimits());

    /// <summary>
    /// The map narrows which indicator types count for each rule. For example, DnsAnomaly with Ip
    /// is rejected because only Domain is listed, while C2BeaconPattern with Ip is kept.
    /// </summary>
    public static CloudProviderSpec VirusTotal { get; } = new(
        "virustotal", "VirusTotal",
        new CloudCapabilities(
            HashUrlDomainIp,
            false, true, false, true,
            new[] { "AVG", "Avast", "Kaspersky", "Symantec", "Norton", "McAfee", "Bitdefender", "ESET", "+60 more" },
            true, false, "Only free multi-engine aggregator."),
        new RateLimits(4, null, 500, null, null, null),
        BehaviorMap(
            (BehaviorRule.NetworkEgressBurst, new[] { IndicatorType.Ip }),
            (BehaviorRule.C2BeaconPattern, new[] { IndicatorType.Ip, IndicatorType.Domain }),
            (BehaviorRule.DnsAnomaly, new[] { IndicatorType.Domain }),
            (BehaviorRule.DataExfiltration, new[] { IndicatorType.Ip }),
            (BehaviorRule.UnsignedBinaryExecution, new[] { IndicatorType.FileHash }),
            (BehaviorRule.MassFileEnumeration, new[] { IndicatorType.FileHash }),
            (BehaviorRule.BulkFileMutation, new[] { IndicatorType.FileHash }),
            (BehaviorRule.DestructiveDelete, new[] { IndicatorType.FileHash }),
            (BehaviorRule.PersistenceInstall, new[] { IndicatorType.FileHash }),
            (BehaviorRule.ProcessInjection, new[] { IndicatorType.FileHash }),
            (BehaviorRule.PrivilegeEscalation, new[] { IndicatorType.FileHash }),
            (BehaviorRule.BackupTampering, new[] { IndicatorType.FileHash })));

    /// <summary>
    /// Unlike VirusTotal, C2BeaconPattern here also allows Url, so a C2BeaconPattern URL lookup can
    /// include this provider.
    /// </summary>
    public static CloudProviderSpec KasperskyOpenTip { get; } = new(
        "kaspersky_opentip", "Kaspersky OpenTIP",
        new CloudCapabilities(
            HashUrlDomainIp, false, false, false, false, null, true, false,
            "Direct Kaspersky reputation only."),
        new RateLimits(null, null, 2000, null, null, null),
        BehaviorMap(
            (BehaviorRule.C2BeaconPattern, new[] { IndicatorType.Ip, IndicatorType.Domain, IndicatorType.Url }),
            (BehaviorRule.DnsAnomaly, new[] { IndicatorType.Domain }),
            (BehaviorRule.NetworkEgressBurst, new[] { IndicatorType.Ip }),
            (BehaviorRule.DataExfiltration, new[] { IndicatorType.Ip }),
            (BehaviorRule.UnsignedBinaryExecution, new[] { IndicatorType.FileHash })));

    public static CloudProviderSpec Otx { get; } = new(
        "otx", "AlienVault OTX",
        new CloudCapabilities(
            HashUrlDomainIp, false, false, false, false, null, true, false,
            "Community pulses. No file upload."),
        new RateLimits(null, 10000, null, null, null, null),
        BehaviorMap(
            (BehaviorRule.C2BeaconPattern, new[] { IndicatorType.Ip, IndicatorType.Domain }),
            (BehaviorRule.DnsAnomaly, new[] { IndicatorType.Domain }),
            (BehaviorRule.NetworkEgressBurst, new[] { IndicatorType.Ip }),
            (BehaviorRule.UnsignedBinaryExecution, new[] { IndicatorType.FileHash })));

    /// <summary>
    /// Only UnsignedBinaryExecution is mapped. Any other rule therefore leaves this provider
    /// eligible for every type in HashUrlDomainIp, e.g. DnsAnomaly with Ip is kept.
    /// </summary>
    public static CloudProviderSpec MetaDefender { get; } = new(
        "metadefender", "MetaDefender Cloud",
        new CloudCapabilities(
            HashUrlDomainIp, false, true, false, true,
            new[] { "30+ engines" }, true, false,
            "Hash reputation capped separately from file upload scans."),
        new RateLimits(null, 500, 1000, 800, null, 225),
        BehaviorMap((BehaviorRule.UnsignedBinaryExecution, new[] { IndicatorType.FileHash })));

    public static CloudProviderSpec HybridAnalysis { get; } = new(
        "hybrid_analysis", "Hybrid Analysis",
        new CloudCapabilities(
            HashOnly, false, true, false, false, null, true, false,
            "Hash search and sandbox. No URL/IP/domain lookup."),
        new RateLimits(5, 200, null, null, null, null),
        BehaviorMap(
            (BehaviorRule.UnsignedBinaryExecution, new[] { IndicatorType.FileHash }),
            (BehaviorRule.ProcessInjection, new[] { IndicatorType.FileHash })));

    public static CloudProviderSpec MalwareBazaar { get; } = new(
        "malwarebazaar", "MalwareBazaar",
        new CloudCapabilities(
            HashOnly, false, false, true, false, null, true, false,
            "Hash lookup fair-use. Sample download limited — never auto-download."),
        new RateLimits(null, null, null, null, 2000, null),
        BehaviorMap((BehaviorRule.UnsignedBinaryExecution, new[] { IndicatorType.FileHash })));

    public static CloudProviderSpec ThreatFox { get; } = new(
        "threatfox", "ThreatFox",
        new CloudCapabilities(
            HashUrlDomainIp, false, false, false, false, null, true, false, "IOC database. Fair-use."),
        new RateLimits(),
        BehaviorMap(
            (BehaviorRule.C2BeaconPattern, new[] { IndicatorType.Ip, IndicatorType.Domain, IndicatorType.Url }),
            (BehaviorRule.DnsAnomaly, new[] { IndicatorType.Domain }),
            (BehaviorRule.NetworkEgressBurst, new[] { IndicatorType.Ip }),
            (BehaviorRule.UnsignedBinaryExecution, new[] { IndicatorType.FileHash })));

    /// <summary>
    /// URL is the only accepted type, so a hash, IP or domain lookup skips this provider before its
    /// behavior map is checked.
    /// </summary>
    public static CloudProviderSpec Urlhaus { get; } = new(
        "urlhaus", "URLhaus",
        new CloudCapabilities(
            UrlOnly, false, false, false, false, null, true, false,
            "Malicious URLs only. Cannot check hashes or IPs."),
        new RateLimits(),
        BehaviorMap((BehaviorRule.C2BeaconPattern, new[] { IndicatorType.Url })));

    public static CloudProviderSpec AbuseIpDb { get; } = new(
        "abuseipdb", "AbuseIPDB",
        new CloudCapabilities(
            IpOnly, false, false, false, false, null, true, false, "IP abuse reports only."),
        new RateLimits(null, null, 1000, null, null, null),
        BehaviorMap(
            (BehaviorRule.NetworkEgressBurst, new[] { IndicatorType.Ip }),
            (BehaviorRule.C2BeaconPattern, new[] { IndicatorType.Ip }),
            (BehaviorRule.DataExfiltration, new[] { IndicatorType.Ip })));

    /// <summary>
    /// This must follow every provider property, since it reads them during static initialization.
    /// Its order is kept in CloudProviders and in the lists EligibleCloudProviders returns.
    /// </summary>
    public static IReadOnlyList<CloudProviderSpec> AllProviders { get; } = new[]
    {
        ClamAv, VirusTotal, KasperskyOpenTip, Otx, MetaDefender,
        HybridAnalysis, MalwareBazaar, ThreatFox, Urlhaus, AbuseIpDb,
    };

    /// <summary>
    /// Filtered once when the type initializes; the list does not change later.
    /// </summary>
    public static IReadOnlyList<CloudProviderSpec> CloudProviders { get; } =
        AllProviders.Where(p => !p.Capabilities.IsLocal).ToList();

    /// <summary>
    /// The match is an ordinal, case-sensitive comparison. An unknown id makes First throw
    /// InvalidOperationException, not return null.
    /// </summary>
    public static CloudProviderSpec GetProvider(string providerId) =>
        AllProviders.First(p => p.ProviderId == providerId);

    public static bool SupportsIndicator(CloudProviderSpec provider, IndicatorType indicator) =>
        provider.Capabilities.IndicatorTypes.Contains(indicator);

    /// <summary>
    /// The filters are applied in turn, and all must pass: indicator type, then upload need, then
    /// sample-download need, then the behavior map. The result is a new list on each call and may
    /// be empty.
    /// </summary>
    public static IReadOnlyList<CloudProviderSpec> EligibleCloudProviders(
        IndicatorType indicator,
        BehaviorRule? behaviorRule = null,
        bool needFileUpload = false,
        bool needSampleDownload = false)
    {
        var eligible = new List<CloudProviderSpec>();
        foreach (var provider in CloudProviders)
        {
            if (!SupportsIndicator(provider, indicator))
                continue;
            if (needFileUpload && !provider.Capabilities.CanUploadFileForAnalysis)
                continue;
            if (needSampleDownload && !provider.Capabilities.CanDownloadMalwareSample)
                continue;
            // A rule restricts a provider only when the provider has a map and the map names that
            // rule. A null map or an unmapped rule leaves the provider eligible. For example,
            // AbuseIpDb with DnsAnomaly and Ip passes because DnsAnomaly is absent from its map.
            if (behaviorRule.HasValue && provider.BehaviorIndicatorMap is not null)
            {
                if (provider.BehaviorIndicatorMap.TryGetValue(behaviorRule.Value, out var allowed)
                    && !allowed.Contains(indicator))
                    continue;
            }
            eligible.Add(provider);
        }
        return eligible;
    }

    /// <summary>
    /// ToDictionary throws ArgumentException if a rule is repeated, so each rule may appear once
    /// per provider. The indicator arrays are stored as the lists themselves.
    /// </summary>
    private static IReadOnlyDictionary<BehaviorRule, IReadOnlyList<IndicatorType>> BehaviorMap(
        params (BehaviorRule Rule, IndicatorType[] Indicators)[] entries)
    {
        return entries.ToDictionary(e => e.Rule, e => (IReadOnlyList<IndicatorType>)e.Indicators);
    }
}
