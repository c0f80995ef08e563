namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Categorizes one changed asset between crawl manifests.
/// </summary>
internal enum CrawlAssetDeltaKind
{
    /// <summary>
    /// Asset present in the newer crawl manifest but absent from the older one.
    /// </summary>
    Added,
    Removed,
    ContentTypeChanged,
}
