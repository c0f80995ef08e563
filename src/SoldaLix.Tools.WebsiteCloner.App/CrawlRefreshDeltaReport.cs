namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Captures one page's persisted crawl metadata so refresh reports can compare stored and rebuilt state.
/// </summary>
/// <param name="Url">The absolute URL captured for the page.</param>
/// <param name="UrlKey">The normalized crawl identity key for the page.</param>
/// <param name="StatusCode">The persisted HTTP status code.</param>
/// <param name="RenderedPath">The relative path of the stored rendered snapshot, when present.</param>
/// <param name="RenderedHtml">The rendered HTML snapshot, when present.</param>
/// <param name="RenderedHtmlSha256">The SHA-256 of the rendered HTML snapshot, when present.</param>
/// <param name="Assets">The tracked assets attached to the page.</param>
internal sealed record CrawlPageSnapshot(
    Uri Url,
    string UrlKey,
    int StatusCode,
    string? RenderedPath,
    string? RenderedHtml,
    string? RenderedHtmlSha256,
    IReadOnlyList<CrawlAssetSnapshot> Assets);

/// <summary>
/// Captures one tracked asset's persisted crawl metadata so refresh reports can compare stored and rebuilt state.
/// </summary>
/// <param name="Url">The absolute URL captured for the asset.</param>
/// <param name="UrlKey">The normalized crawl identity key for the asset.</param>
/// <param name="ContentTypes">The observed asset content types.</param>
internal sealed record CrawlAssetSnapshot(
    Uri Url,
    string UrlKey,
    IReadOnlyList<string> ContentTypes);

/// <summary>
/// Represents one page-level delta between a previously stored crawl and the current semantic rebuild.
/// </summary>
/// <param name="Kind">The page delta category observed during comparison.</param>
/// <param name="UrlKey">The normalized crawl identity for the affected page.</param>
/// <param name="PreviousPage">The page metadata stored before the rebuild, when present.</param>
/// <param name="RefreshedPage">The page metadata recorded after the rebuild, when present.</param>
internal sealed record CrawlPageDelta(
    CrawlPageDeltaKind Kind,
    string UrlKey,
    CrawlPageSnapshot? PreviousPage,
    CrawlPageSnapshot? RefreshedPage)
{
    /// <summary>
    /// Null when the page was absent before the rebuild; the URL is read from the snapshot so the
    /// delta never holds a second copy that could disagree.
    /// </summary>
    public Uri? PreviousUrl => PreviousPage?.Url;

    public Uri? RefreshedUrl => RefreshedPage?.Url;

    /// <summary>
    /// Nullable even though the snapshot status is a plain int, because the whole page may be
    /// absent on this side.
    /// </summary>
    public int? PreviousStatusCode => PreviousPage?.StatusCode;

    public int? RefreshedStatusCode => RefreshedPage?.StatusCode;

    /// <summary>
    /// Hashes are passed through unchanged; either side is null when the page is missing or when
    /// that snapshot stored no rendered HTML, so null alone does not mean the page was absent.
    /// </summary>
    public string? PreviousRenderedHtmlSha256 => PreviousPage?.RenderedHtmlSha256;

    public string? RefreshedRenderedHtmlSha256 => RefreshedPage?.RenderedHtmlSha256;

    public string? PreviousRenderedHtml => PreviousPage?.RenderedHtml;

    public string? RefreshedRenderedHtml => RefreshedPage?.RenderedHtml;
}

/// <summary>
/// Represents one asset-level delta between a previously stored crawl and the current semantic rebuild.
/// </summary>
/// <param name="Kind">The asset delta category observed during comparison.</param>
/// <param name="PageUrlKey">The normalized crawl identity for the owning page.</param>
/// <param name="PageUrl">The absolute owning page URL.</param>
/// <param name="AssetUrlKey">The normalized crawl identity for the affected asset.</param>
/// <param name="PreviousAsset">The asset metadata stored before the rebuild, when present.</param>
/// <param name="RefreshedAsset">The asset metadata recorded after the rebuild, when present.</param>
internal sealed record CrawlAssetDelta(
    CrawlAssetDeltaKind Kind,
    string PageUrlKey,
    Uri PageUrl,
    string AssetUrlKey,
    CrawlAssetSnapshot? PreviousAsset,
    CrawlAssetSnapshot? RefreshedAsset)
{
    /// <summary>
    /// Null when the asset did not exist in the stored crawl.
    /// </summary>
    public Uri? PreviousUrl => PreviousAsset?.Url;

    public Uri? RefreshedUrl => RefreshedAsset?.Url;

    /// <summary>
    /// When no previous asset exists this yields an empty list rather than null, so callers can
    /// enumerate without a null check; an added asset reports zero previous content types.
    /// </summary>
    public IReadOnlyList<string> PreviousContentTypes => PreviousAsset?.ContentTypes ?? Array.Empty<string>();

    /// <summary>
    /// Mirrors the previous side: a removed asset with no refreshed snapshot reports an empty list,
    /// never null.
    /// </summary>
    public IReadOnlyList<string> RefreshedContentTypes => RefreshedAsset?.ContentTypes ?? Array.Empty<string>();
}
