/*
 * Signals that a provider was rate limited and carries how many seconds to wait before retrying.
 */
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Providers;

public class RateLimitException : Exception
{
    public double RetryAfterSeconds { get; }

    public RateLimitException(double retryAfterSeconds, string message = "rate limited")
        : base(message)
    {
        RetryAfterSeconds = retryAfterSeconds;
    }
}
