/*
 * One provider's verdict on one indicator, plus an optional skip reason.
 */
namespace PersonalAV.Core.Models;

public sealed record CloudCheckResult(
    string ProviderId,
    IndicatorType IndicatorType,
    string Value,
    Verdict Verdict,
    string Detail = "",
    string? SkippedReason = null);
