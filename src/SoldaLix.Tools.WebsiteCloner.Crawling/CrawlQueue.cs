/*
 * Holds a deduplicated FIFO of URLs to crawl, with a priority lane served first. Every URL is
 * normalized and keyed by its canonical key; a key lives in at most one of the pending, priority
 * and visited sets, and dequeuing moves it to visited so it is never queued again.
 */
namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed record CrawlQueueEntry(Uri Url, Uri? Referrer);

public sealed class CrawlQueue
{
    private readonly Queue<CrawlQueueEntry> _priorityPending = new();
    private readonly Queue<CrawlQueueEntry> _pending = new();
    private readonly HashSet<string> _priorityKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pendingKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _visitedKeys = new(StringComparer.Ordinal);

    public int Count => _priorityPending.Count + _pending.Count;

    public bool Enqueue(Uri url, Uri? referrer = null)
    {
        ArgumentNullException.ThrowIfNull(url);

        var normalized = SpiderUri.Normalize(url);
        var key = SpiderUri.CanonicalKey(normalized);
        // Returns false for any key already pending, prioritised or visited, so the first referrer
        // recorded is kept.
        if (Contains(key))
        {
            return false;
        }

        _pendingKeys.Add(key);
        _pending.Enqueue(new CrawlQueueEntry(normalized, referrer));
        return true;
    }

    public bool EnqueuePriority(Uri url, Uri? referrer = null)
    {
        ArgumentNullException.ThrowIfNull(url);

        var normalized = SpiderUri.Normalize(url);
        var key = SpiderUri.CanonicalKey(normalized);
        // A key already visited or already prioritised is rejected; one waiting in the normal lane
        // is moved to the priority lane.
        if (_visitedKeys.Contains(key) || _priorityKeys.Contains(key))
        {
            return false;
        }

        if (_pendingKeys.Remove(key))
        {
            PromotePendingEntry(key, normalized, referrer);
            return true;
        }

        _priorityKeys.Add(key);
        _priorityPending.Enqueue(new CrawlQueueEntry(normalized, referrer));
        return true;
    }

    public bool TryDequeue(out Uri? url)
    {
        var hasEntry = TryDequeueEntry(out var entry);
        url = entry?.Url;
        return hasEntry;
    }

    /// <summary>
    /// Priority entries always come out before normal ones; within each lane the order is first in,
    /// first out.
    /// </summary>
    public bool TryDequeueEntry(out CrawlQueueEntry? entry)
    {
        if (_priorityPending.Count > 0)
        {
            entry = _priorityPending.Dequeue();
            MarkVisited(entry);
            return true;
        }

        if (_pending.Count == 0)
        {
            entry = null;
            return false;
        }

        entry = _pending.Dequeue();
        MarkVisited(entry);
        return true;
    }

    /// <summary>
    /// Lists pending URLs in dequeue order without removing or marking them.
    /// </summary>
    public IReadOnlyList<Uri> Snapshot()
    {
        return _priorityPending.Concat(_pending).Select(entry => entry.Url).ToArray();
    }

    private bool Contains(string key)
    {
        return _visitedKeys.Contains(key) || _priorityKeys.Contains(key) || _pendingKeys.Contains(key);
    }

    /// <summary>
    /// Rotates the whole normal queue once, keeping other entries in order and pulling out the
    /// match; the promoted entry keeps its original referrer unless it had none and a new one was
    /// given.
    /// </summary>
    private void PromotePendingEntry(string key, Uri normalized, Uri? referrer)
    {
        CrawlQueueEntry? promoted = null;
        var pendingCount = _pending.Count;
        for (var i = 0; i < pendingCount; i++)
        {
            var queued = _pending.Dequeue();
            if (SpiderUri.CanonicalKey(queued.Url) == key)
            {
                promoted = queued.Referrer is null && referrer is not null
                    ? queued with { Referrer = referrer }
                    : queued;
            }
            else
            {
                _pending.Enqueue(queued);
            }
        }

        _priorityKeys.Add(key);
        // If no queued entry matched the key, a new entry built from the arguments is queued
        // instead.
        _priorityPending.Enqueue(promoted ?? new CrawlQueueEntry(normalized, referrer));
    }

    private void MarkVisited(CrawlQueueEntry entry)
    {
        var key = SpiderUri.CanonicalKey(entry.Url);
        _priorityKeys.Remove(key);
        _pendingKeys.Remove(key);
        _visitedKeys.Add(key);
    }
}
