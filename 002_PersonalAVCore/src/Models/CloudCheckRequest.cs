namespace PersonalAV.Core.Models;

/// <summary>What the cloud-lookup engine is asked to evaluate.</summary>
public sealed record CloudCheckRequest(
    IndicatorType  IndicatorType,
    string         Value,
    string?        FilePath     = null,
    BehaviorRule?  BehaviorRule = null,
    string?        Sha256       = null);
