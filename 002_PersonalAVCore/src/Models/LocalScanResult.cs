/*
 * Local verdict for one path, with optional signature and detail text.
 */
namespace PersonalAV.Core.Models;

public sealed record LocalScanResult(
    string Path,
    Verdict Verdict,
    string? Signature = null,
    string Detail = "");
