/*
 * The contract for a cloud lookup service: it is named by ProviderId and answers one check
 * asynchronously.
 */
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public interface ICloudProvider
{
    string ProviderId { get; }

    Task<CloudCheckResult> CheckAsync(CloudCheckRequest request, CancellationToken cancellationToken = default);
}
