using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Spaces requests at most MaxRequestsPerSecond apart, and holds every request back while a
/// response's Retry-After delay lasts. One pacer serves one download run.
/// </summary>
public sealed class MirrorHttpRequestPacer : IMirrorHttpRequestPacer
{
    private readonly object _gate = new();
    private DateTimeOffset _nextSlot = DateTimeOffset.MinValue;
    private DateTimeOffset _retryAfterUntil = DateTimeOffset.MinValue;

    public Task WaitForRequestSlotAsync(DownloadOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // No rate, or a rate of zero or less, leaves only the Retry-After hold.
        var interval = options.MaxRequestsPerSecond is > 0 and var rate
            ? TimeSpan.FromSeconds(1 / rate)
            : TimeSpan.Zero;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var slot = new[] { now, _nextSlot, _retryAfterUntil }.Max();
            // Each caller takes the next free slot, so concurrent callers are spaced out in turn.
            _nextSlot = slot + interval;
            var wait = slot - now;
            return wait > TimeSpan.Zero ? Task.Delay(wait, cancellationToken) : Task.CompletedTask;
        }
    }

    public void ObserveResponse(MirrorHttpResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.RetryAfter is not { } delay)
        {
            return;
        }

        lock (_gate)
        {
            var until = DateTimeOffset.UtcNow + delay;
            if (until > _retryAfterUntil)
            {
                _retryAfterUntil = until;
            }
        }
    }
}
