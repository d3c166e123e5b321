/*
 * Immutable records describe a cloud lookup provider: its identity, the indicator types and file
 * operations it supports, optional rate limits and an optional map from behavior rules to
 * indicator types.
 */
namespace PersonalAV.Core.Models;

/// <summary>
/// Only IndicatorTypes must be given; by default every file ability is off, an API key is required
/// and the provider is not local.
/// </summary>
public sealed record CloudCapabilities(
    IReadOnlySet<IndicatorType> IndicatorTypes,
    bool  CanScanLocalFile              = false,
    bool  CanUploadFileForAnalysis      = false,
    bool  CanDownloadMalwareSample      = false,
    bool  AggregatesMultipleAvEngines   = false,
    IReadOnlyList<string>? EngineNames  = null,
    bool  RequiresApiKey                = true,
    bool  IsLocal                       = false,
    string Notes                        = "");

/// <summary>
/// Each limit is nullable and defaults to null, so a provider sets only the windows it has.
/// </summary>
public sealed record RateLimits(
    int?  PerMinute              = null,
    int?  PerHour                = null,
    int?  PerDay                 = null,
    int?  HashLookupsPerDay      = null,
    int?  FileDownloadsPerDay    = null,
    int?  FileUploadsPerDay      = null);

/// <summary>
/// BehaviorIndicatorMap defaults to null when the provider lists no behavior rules.
/// </summary>
public sealed record CloudProviderSpec(
    string ProviderId,
    string DisplayName,
    CloudCapabilities Capabilities,
    RateLimits RateLimits,
    IReadOnlyDictionary<BehaviorRule, IReadOnlyList<IndicatorType>>? BehaviorIndicatorMap = null);
