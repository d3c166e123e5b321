/*
 * Records one behavior-rule hit by a process, with optional file and network evidence.
 */
using System.Collections.Generic;

namespace PersonalAV.Core.Models;

/// <summary>
/// The related lists default to null rather than empty, so readers must check for null.
/// </summary>
public sealed record BehaviorEvent(
    BehaviorRule Rule,
    string ProcessName,
    int ProcessId,
    string? FilePath = null,
    IReadOnlyList<string>? RelatedIps = null,
    IReadOnlyList<string>? RelatedUrls = null,
    IReadOnlyList<string>? RelatedDomains = null,
    string Detail = "");
