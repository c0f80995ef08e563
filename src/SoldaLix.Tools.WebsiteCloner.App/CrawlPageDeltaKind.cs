namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Categorizes one changed page between crawl manifests.
/// </summary>
internal enum CrawlPageDeltaKind
{
    /// <summary>
    /// Page present only in the newer crawl manifest.
    /// </summary>
    Added,
    Removed,
    StatusChanged,
    RenderedHtmlChanged,
}
