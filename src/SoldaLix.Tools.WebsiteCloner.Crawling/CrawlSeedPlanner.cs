/*
 * Builds the first, ordered list of URLs to crawl by running candidates through a CrawlQueue and
 * draining it, which removes duplicates by canonical key.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed record CrawlSeedPlan(IReadOnlyList<Uri> InitialUrls, Uri? CheckpointUrl);

public static class CrawlSeedPlanner
{
    public static CrawlSeedPlan CreateInitialPlan(Uri startUrl, CrawlerOptions options, IEnumerable<Uri> discoveredUrls)
    {
        ArgumentNullException.ThrowIfNull(startUrl);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(discoveredUrls);

        var pathScope = CrawlPathScope.FromStartUrl(startUrl);
        var queue = new CrawlQueue();
        var checkpointUrl = options.CheckpointUrl is null ? null : SpiderUri.Normalize(options.CheckpointUrl);

        // When the crawl should stop after the checkpoint, the checkpoint URL is placed ahead of
        // the start URL.
        if (options.StopAfterCheckpoint && checkpointUrl is not null)
        {
            queue.Enqueue(checkpointUrl);
        }

        // The start URL skips the crawlable and scope checks that discovered URLs must pass.
        queue.Enqueue(startUrl);
        foreach (var discovered in discoveredUrls)
        {
            var normalized = SpiderUri.Normalize(discovered);
            if (CrawlUrlPolicy.IsCrawlable(normalized, options) && pathScope.IsInScope(normalized))
            {
                queue.Enqueue(normalized);
            }
        }

        var ordered = new List<Uri>();
        // Draining marks every URL visited in this local queue only.
        while (queue.TryDequeue(out var url))
        {
            ordered.Add(url!);
        }

        return new CrawlSeedPlan(ordered, checkpointUrl);
    }
}
