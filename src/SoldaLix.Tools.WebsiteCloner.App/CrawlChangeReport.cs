/*
 * Turns a comparison of two crawls of one site into a report with added, removed and changed page
 * snapshots plus summary counts. FromComparison maps the crawl's page and asset snapshots to
 * report types through ToReportPage and ToReportAsset, then builds a CrawlChangeSummary from the
 * comparison's own counts and flag. CrawlChangeSummary.FromChanges instead recomputes the counts
 * by comparing the old and new snapshot of each changed page.
 */
namespace SoldaLix.Tools.WebsiteCloner.App;

internal sealed record CrawlChangeReport(
    Uri BaseUrl,
    DateTimeOffset? OldScannedAtUtc,
    DateTimeOffset NewScannedAtUtc,
    FileInfo OldManifestFile,
    FileInfo NewManifestFile,
    IReadOnlyList<CrawlChangePageSnapshot> AddedPages,
    IReadOnlyList<CrawlChangePageSnapshot> RemovedPages,
    IReadOnlyList<CrawlChangedPage> ChangedPages,
    CrawlChangeSummary Summary,
    IReadOnlyList<CrawlChangeStageDecision>? StageDecisions = null)
{
    /// <summary>
    /// Redeclaring the positional member replaces a null argument with an empty array, so readers
    /// of StageDecisions never see null.
    /// </summary>
    public IReadOnlyList<CrawlChangeStageDecision> StageDecisions { get; init; } =
        StageDecisions ?? Array.Empty<CrawlChangeStageDecision>();

    public static CrawlChangeReport FromComparison(
        CrawlComparisonResult comparison,
        DateTimeOffset? oldScannedAtUtc,
        DateTimeOffset newScannedAtUtc,
        FileInfo oldManifestFile,
        FileInfo newManifestFile,
        IReadOnlyList<CrawlChangeStageDecision>? stageDecisions = null)
    {
        ArgumentNullException.ThrowIfNull(comparison);
        ArgumentNullException.ThrowIfNull(newManifestFile);

        // ToReportPage returns null when a delta lacks that side's page; the Where plus Cast drops
        // those entries and narrows the type.
        var addedPages = comparison.AddedPages
            .Select(delta => ToReportPage(delta.RefreshedPage))
            .Where(page => page is not null)
            .Cast<CrawlChangePageSnapshot>()
            .ToArray();
        var removedPages = comparison.RemovedPages
            .Select(delta => ToReportPage(delta.PreviousPage))
            .Where(page => page is not null)
            .Cast<CrawlChangePageSnapshot>()
            .ToArray();
        // A page counts as changed if it has a status, HTML or asset delta, once per key, sorted
        // ordinally. For example, status deltas for "/a", HTML deltas for "/a" and "/b" and an
        // asset delta for "/c" give "/a", "/b", "/c".
        var changedKeys = comparison.StatusChangedPages
            .Concat(comparison.HtmlChangedPages)
            .Select(delta => delta.UrlKey)
            .Concat(comparison.AssetDeltas.Select(delta => delta.PageUrlKey))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToArray();
        // ToDictionary throws ArgumentException if two pages in one crawl share a UrlKey.
        var previousPages = comparison.Previous.Pages.ToDictionary(page => page.UrlKey, StringComparer.Ordinal);
        var refreshedPages = comparison.Refreshed.Pages.ToDictionary(page => page.UrlKey, StringComparer.Ordinal);
        // Only keys present in both crawls become changed pages, since each entry needs an old and
        // a new snapshot.
        var changedPages = changedKeys
            .Where(key => previousPages.ContainsKey(key) && refreshedPages.ContainsKey(key))
            .Select(key => new CrawlChangedPage(ToReportPage(previousPages[key]), ToReportPage(refreshedPages[key])))
            .ToArray();
        // This count reads the asset deltas directly and does not apply the both-crawls filter
        // used for changedPages.
        var assetChangedPageCount = comparison.AssetDeltas
            .Select(delta => delta.PageUrlKey)
            .Distinct(StringComparer.Ordinal)
            .Count();
        var summary = new CrawlChangeSummary(
            comparison.Previous.Pages.Count,
            comparison.Refreshed.Pages.Count,
            addedPages.Length,
            removedPages.Length,
            changedPages.Length,
            comparison.HtmlChangedPages.Count,
            comparison.StatusChangedPages.Count,
            assetChangedPageCount,
            comparison.HasMaterialChanges);

        return new CrawlChangeReport(
            comparison.Refreshed.BaseUrl,
            oldScannedAtUtc,
            newScannedAtUtc,
            oldManifestFile,
            newManifestFile,
            addedPages,
            removedPages,
            changedPages,
            summary,
            stageDecisions);
    }

    private static CrawlChangePageSnapshot? ToReportPage(CrawlPageSnapshot? page)
    {
        if (page is null)
        {
            return null;
        }

        return new CrawlChangePageSnapshot(
            page.Url,
            page.StatusCode,
            page.RenderedHtml ?? "[rendered HTML was not available]",
            page.Assets.Select(ToReportAsset).ToArray(),
            page.RenderedPath);
    }

    private static CrawlChangeAsset ToReportAsset(CrawlAssetSnapshot asset)
    {
        return new CrawlChangeAsset(
            asset.Url,
            asset.ContentTypes.Count == 0 ? null : string.Join(", ", asset.ContentTypes));
    }
}

internal sealed record CrawlChangeSummary(
    int OldPageCount,
    int NewPageCount,
    int AddedPageCount,
    int RemovedPageCount,
    int ChangedPageCount,
    int HtmlChangedPageCount,
    int StatusChangedPageCount,
    int AssetChangedPageCount,
    bool HasMaterialChanges)
{
    public static CrawlChangeSummary FromChanges(
        int oldPageCount,
        int newPageCount,
        IReadOnlyList<CrawlChangePageSnapshot> addedPages,
        IReadOnlyList<CrawlChangePageSnapshot> removedPages,
        IReadOnlyList<CrawlChangedPage> changedPages)
    {
        ArgumentNullException.ThrowIfNull(addedPages);
        ArgumentNullException.ThrowIfNull(removedPages);
        ArgumentNullException.ThrowIfNull(changedPages);

        // A changed page can add to several of these three counts at once, so they need not sum to
        // ChangedPageCount.
        var htmlChangedPageCount = changedPages.Count(
            page => !string.Equals(page.OldPage.RenderedHtml, page.NewPage.RenderedHtml, StringComparison.Ordinal));
        var statusChangedPageCount = changedPages.Count(
            page => page.OldPage.StatusCode != page.NewPage.StatusCode);
        var assetChangedPageCount = changedPages.Count(
            page => !CrawlChangeAsset.SameAssetSet(page.OldPage.Assets, page.NewPage.Assets));
        var materialChangedPageCount = changedPages.Count;
        var addedCount = addedPages.Count;
        var removedCount = removedPages.Count;
        return new CrawlChangeSummary(
            oldPageCount,
            newPageCount,
            addedCount,
            removedCount,
            materialChangedPageCount,
            htmlChangedPageCount,
            statusChangedPageCount,
            assetChangedPageCount,
            Math.Max(addedCount, removedCount) > 0 || materialChangedPageCount > 0);
    }
}
