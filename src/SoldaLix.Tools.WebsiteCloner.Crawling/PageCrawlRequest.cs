/*
 * Immutable input for crawling one page, bundling the options, capture targets and crawl purpose.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

/// <summary>
/// The optional capture settings default to null, and the body capture relative root defaults to
/// http-bodies.
/// </summary>
public sealed record PageCrawlRequest(
    Uri Url,
    bool CaptureHar,
    CrawlerOptions Options,
    FileSystemInfo? CookiesPath,
    Uri AuthorizedUrl,
    SpiderCrawlPurpose Purpose,
    DirectoryInfo? HarRoot = null,
    PageScreenshotRequest? Screenshot = null,
    DirectoryInfo? CaptureBodyRoot = null,
    string CaptureBodyRelativeRoot = "http-bodies",
    Uri? Referrer = null);
