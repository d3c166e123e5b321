/*
 * Pairs a local result with an optional cloud verdict; Action defaults to "allow".
 */
namespace PersonalAV.Core.Models;

public sealed record ScanDecision(
    string Path,
    LocalScanResult Local,
    Verdict? CloudVerdict = null,
    string CloudReason = "",
    string Action = "allow");
