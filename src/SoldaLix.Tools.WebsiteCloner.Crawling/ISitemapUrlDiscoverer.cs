/*
 * Contract for discovering URLs from sitemaps, starting from a start URL under the given crawler
 * options.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public interface ISitemapUrlDiscoverer
{
    Task<IReadOnlyList<Uri>> DiscoverAsync(
        Uri startUrl,
        CrawlerOptions options,
        CancellationToken cancellationToken = default);
}
