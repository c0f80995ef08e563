/*
 * Turns the configured page limit into a positive cap.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public static class CrawlLimitPolicy
{
    public static int EffectiveMaxPages(CrawlerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var requestedMaxPages = options.MaxPages ?? int.MaxValue;
        // Null, zero or negative means unlimited; single-page mode then caps it at 1, so MaxPages
        // 50 yields 1.
        if (requestedMaxPages <= 0)
        {
            requestedMaxPages = int.MaxValue;
        }

        return options.CrawlMode == CrawlMode.SinglePage
            ? Math.Min(requestedMaxPages, 1)
            : requestedMaxPages;
    }
}
