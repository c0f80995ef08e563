using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Stages;

/// <summary>
/// The crawl stage: renders the pages of a site and writes the crawl manifest.
/// </summary>
public interface ISiteSpider
{
    Task<CrawlManifest> SpiderAsync(SpiderRequest request, CancellationToken cancellationToken = default);
}
