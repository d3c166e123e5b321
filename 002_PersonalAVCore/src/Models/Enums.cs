/*
 * Shared value sets: the verdicts a check can reach, the kinds of indicator, and the behavior
 * rules that a BehaviorEvent names.
 */
namespace PersonalAV.Core.Models;

public enum Verdict
{
    Malicious,
    Suspicious,
    Clean,
    Unknown,
    Skipped,
    Error,
    Trusted,
}

public enum IndicatorType
{
    FileHash,
    FilePath,
    Url,
    Domain,
    Ip,
}

public enum BehaviorRule
{
    NetworkEgressBurst,
    C2BeaconPattern,
    DataExfiltration,
    MassFileEnumeration,
    BulkFileMutation,
    DestructiveDelete,
    PersistenceInstall,
    ProcessInjection,
    PrivilegeEscalation,
    BackupTampering,
    DnsAnomaly,
    /// <summary>
    /// BehaviorMonitor raises this rule, along with NetworkEgressBurst and MassFileEnumeration.
    /// </summary>
    UnsignedBinaryExecution,
}
