/*
 * Decides what to do with a scanned file and routes behavior events to cloud checks. ScanFile
 * checks the optional trustlist by file hash, then runs clamscan, and queues a cloud hash lookup
 * for doubtful results, returning an action string such as allow, quarantine or pending_cloud.
 * HandleBehavior rescans a file named by the event, or submits the event's related indicators. The
 * engine owns the dispatcher and disposes it.
 */
using PersonalAV.Core.Behavior;
using PersonalAV.Core.Cloud;
using PersonalAV.Core.Config;
using PersonalAV.Core.Models;
using PersonalAV.Core.Providers;
using PersonalAV.Core.Scanning;

namespace PersonalAV.Core.Engine;

public sealed class PersonalAvEngine : IDisposable
{
    private readonly ClamScanner _clam = new();
    private readonly BehaviorMonitor _behavior = new();
    private readonly CloudDispatcher _dispatcher;
    private readonly IReadOnlySet<string>? _trustlist;

    public PersonalAvEngine(
        IReadOnlyDictionary<string, string>? apiKeys = null,
        bool startDispatcher = true,
        bool applyCuredTrustlists = false)
    {
        // A missing key map becomes an empty one, so the factory is always given a dictionary.
        _dispatcher = new CloudDispatcher(
            CloudProviderFactory.Build(apiKeys ?? new Dictionary<string, string>()),
            startDispatcher);
        // The trustlist is read once, when the engine is created with it applied.
        _trustlist = applyCuredTrustlists ? TrustlistStore.Load() : null;
    }

    public ClamScanner Clam => _clam;
    public BehaviorMonitor Behavior => _behavior;
    public CloudDispatcher Dispatcher => _dispatcher;

    public ScanDecision ScanFile(string path, bool forceCloud = false)
    {
        var fullPath = Path.GetFullPath(path);
        // With the trustlist applied, the hash is taken first: a listed file is allowed as it is,
        // with no clamscan and no cloud check.
        var trustSha = _trustlist is null ? null : CloudDispatcher.HashFile(fullPath);
        if (trustSha is not null && _trustlist!.Contains(trustSha))
            return new ScanDecision(fullPath, new LocalScanResult(fullPath, Verdict.Trusted, null, "Trustlisted"), null, "", "allow");

        var local = _clam.ScanFile(fullPath);

        if (local.Verdict == Verdict.Malicious)
            return new ScanDecision(fullPath, local, null, "", "quarantine");

        // Setting forceCloud sends even non-doubtful local results to the cloud. Without it, any
        // verdict other than these three falls through to allow.
        if (forceCloud || local.Verdict is Verdict.Unknown or Verdict.Error or Verdict.Suspicious)
        {
            // Reuses the trustlist hash when one was computed, so the file is hashed only once.
            var sha = trustSha ?? CloudDispatcher.HashFile(fullPath);
            // An ignorable hash is allowed with no cloud request, and the local result stays in
            // the decision.
            if (CloudDispatcher.IsIgnorableHash(sha))
                return new ScanDecision(fullPath, local, null, "", "allow");

            _dispatcher.Submit(new CloudCheckRequest(IndicatorType.FileHash, sha, FilePath: fullPath, Sha256: sha));
            // The decision does not wait for a cloud answer. It reports Verdict.Unknown with the
            // pending_cloud action.
            return new ScanDecision(fullPath, local, Verdict.Unknown, "Cloud checks queued", "pending_cloud");
        }

        return new ScanDecision(fullPath, local, null, "", "allow");
    }

    public void HandleBehavior(BehaviorEvent evt)
    {
        if (!string.IsNullOrWhiteSpace(evt.FilePath) && File.Exists(evt.FilePath))
        {
            // A malicious local verdict ends handling here, and nothing is sent to the cloud.
            var local = _clam.ScanFile(evt.FilePath);
            if (local.Verdict == Verdict.Malicious)
                return;

            _dispatcher.SubmitFileForBehavior(
                evt.FilePath,
                evt.Rule,
                evt.RelatedIps,
                evt.RelatedUrls,
                evt.RelatedDomains);
            return;
        }

        // Without an existing file, each indicator type is submitted on its own.
        SubmitIfEligible(IndicatorType.Ip, evt.RelatedIps, evt.Rule);
        SubmitIfEligible(IndicatorType.Url, evt.RelatedUrls, evt.Rule);
        SubmitIfEligible(IndicatorType.Domain, evt.RelatedDomains, evt.Rule);
    }

    private void SubmitIfEligible(IndicatorType type, IReadOnlyList<string>? values, BehaviorRule rule)
    {
        // A null list, or a type with no provider eligible for this rule, submits nothing.
        // Otherwise each value gets its own request.
        if (values is null || CloudRegistry.EligibleCloudProviders(type, rule, false, false).Count == 0)
            return;
        foreach (var value in values)
            _dispatcher.Submit(new CloudCheckRequest(type, value, BehaviorRule: rule));
    }

    public void Dispose() => _dispatcher.Dispose();
}
