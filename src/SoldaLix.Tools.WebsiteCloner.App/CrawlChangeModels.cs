/*
 * Two records describe the differences between an earlier and a refreshed crawl snapshot.
 * `CrawlComparisonResult` keeps the added, removed and changed pages and assets in separate lists
 * and derives a change flag and two merged, sorted views from them. `CrawlChangeSet` wraps one
 * result, forwards every member to it, and is built through `Compare`, which hands both snapshots
 * to `CrawlComparer`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.App;

internal sealed record CrawlComparisonResult(
    CrawlSnapshot Previous,
    CrawlSnapshot Refreshed,
    IReadOnlyList<CrawlPageDelta> AddedPages,
    IReadOnlyList<CrawlPageDelta> RemovedPages,
    IReadOnlyList<CrawlPageDelta> StatusChangedPages,
    IReadOnlyList<CrawlPageDelta> HtmlChangedPages,
    IReadOnlyList<CrawlAssetDelta> AddedAssets,
    IReadOnlyList<CrawlAssetDelta> RemovedAssets,
    IReadOnlyList<CrawlAssetDelta> ContentTypeChangedAssets)
{
    /// <summary>
    /// True as soon as any one of the seven lists has an entry; if all seven are empty, the
    /// snapshots count as unchanged.
    /// </summary>
    public bool HasMaterialChanges =>
        AddedPages.Count > 0
        || RemovedPages.Count > 0
        || StatusChangedPages.Count > 0
        || HtmlChangedPages.Count > 0
        || AddedAssets.Count > 0
        || RemovedAssets.Count > 0
        || ContentTypeChangedAssets.Count > 0;

    /// <summary>
    /// Each read builds a new list, so callers that read it often should cache it. It merges the
    /// four page lists, orders them by URL key with ordinal comparison, and uses `Kind` to break
    /// ties. For example, a page that is both status-changed and HTML-changed appears twice, next
    /// to each other.
    /// </summary>
    public IReadOnlyList<CrawlPageDelta> PageDeltas =>
        [
            .. AddedPages
                .Concat(RemovedPages)
                .Concat(StatusChangedPages)
                .Concat(HtmlChangedPages)
                .OrderBy(delta => delta.UrlKey, StringComparer.Ordinal)
                .ThenBy(delta => delta.Kind),
        ];

    /// <summary>
    /// This is the asset version of `PageDeltas`: entries are grouped by the owning page's key,
    /// then ordered by asset key, then by `Kind`. It is also rebuilt on every read.
    /// </summary>
    public IReadOnlyList<CrawlAssetDelta> AssetDeltas =>
        [
            .. AddedAssets
                .Concat(RemovedAssets)
                .Concat(ContentTypeChangedAssets)
                .OrderBy(delta => delta.PageUrlKey, StringComparer.Ordinal)
                .ThenBy(delta => delta.AssetUrlKey, StringComparer.Ordinal)
                .ThenBy(delta => delta.Kind),
        ];
}

/// <summary>
/// It adds no state of its own, so two change sets are equal exactly when their wrapped results are
/// equal.
/// </summary>
internal sealed record CrawlChangeSet(CrawlComparisonResult Result)
{
    public CrawlSnapshot Previous => Result.Previous;

    public CrawlSnapshot Refreshed => Result.Refreshed;

    public IReadOnlyList<CrawlPageDelta> AddedPages => Result.AddedPages;

    public IReadOnlyList<CrawlPageDelta> RemovedPages => Result.RemovedPages;

    public IReadOnlyList<CrawlPageDelta> StatusChangedPages => Result.StatusChangedPages;

    public IReadOnlyList<CrawlPageDelta> HtmlChangedPages => Result.HtmlChangedPages;

    public IReadOnlyList<CrawlAssetDelta> AddedAssets => Result.AddedAssets;

    public IReadOnlyList<CrawlAssetDelta> RemovedAssets => Result.RemovedAssets;

    public IReadOnlyList<CrawlAssetDelta> ContentTypeChangedAssets => Result.ContentTypeChangedAssets;

    public bool HasMaterialChanges => Result.HasMaterialChanges;

    public IReadOnlyList<CrawlPageDelta> PageDeltas => Result.PageDeltas;

    public IReadOnlyList<CrawlAssetDelta> AssetDeltas => Result.AssetDeltas;

    /// <summary>
    /// Both snapshots go unchanged to `CrawlComparer.Compare`, and its result is wrapped as it
    /// stands.
    /// </summary>
    public static CrawlChangeSet Compare(CrawlSnapshot previous, CrawlSnapshot refreshed)
    {
        return new CrawlChangeSet(CrawlComparer.Compare(previous, refreshed));
    }
}
