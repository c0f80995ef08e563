using System.Net.Http.Headers;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

public static class MirrorHttpRetryAfterParser
{
    /// <summary>
    /// Turns a Retry-After header into the delay it asks for: the seconds as given, or the time left
    /// until the date. A date already past gives zero; no header gives null.
    /// </summary>
    public static TimeSpan? Parse(RetryConditionHeaderValue? retryAfter)
    {
        if (retryAfter?.Delta is { } delta)
        {
            return delta > TimeSpan.Zero ? delta : TimeSpan.Zero;
        }

        if (retryAfter?.Date is { } date)
        {
            var remaining = date - DateTimeOffset.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        return null;
    }
}
