/*
 * Contracts for crawling a single page from a request, and for signalling completion of a whole
 * site crawl session.
 */
namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public enum SpiderCrawlPurpose
{
    Page,
    Checkpoint,
    Authorization
}

public interface ISpiderPageCrawler
{
    Task<CrawledPage> CrawlAsync(PageCrawlRequest request, CancellationToken cancellationToken = default);
}

internal interface ISiteCrawlSessionLifecycle
{
    Task CompleteSiteCrawlAsync();
}
