/*
 * Turns crawl manifests into sorted, normalized snapshots and compares two snapshots.
 * CaptureSnapshotAsync reads and hashes each page's rendered HTML from under the clone output
 * root, normalizes page and asset URLs into keys, and merges pages that share a key. Compare
 * builds indexes of both snapshots by key and walks the ordinal-sorted union of keys. It fills
 * lists of added, removed, status-changed and HTML-changed pages, and CompareAssets adds per-page
 * asset deltas. CompareAsync captures the previous snapshot, then the refreshed one, then compares
 * them.
 */
using System.Security.Cryptography;
using System.Text;
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;

namespace SoldaLix.Tools.WebsiteCloner.App;

internal static class CrawlComparer
{
    public static async Task<CrawlSnapshot> CaptureSnapshotAsync(
        CrawlManifest manifest,
        DirectoryInfo cloneOutRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(cloneOutRoot);

        var pages = new List<CrawlPageSnapshot>(manifest.Pages.Count);
        foreach (var page in manifest.Pages)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // This is null when RenderedPath is blank, resolves outside cloneOutRoot or names a
            // missing file, so the page keeps null Html and hash.
            var renderedHtml = await ReadRenderedHtmlAsync(cloneOutRoot, page.RenderedPath, cancellationToken).ConfigureAwait(false);
            pages.Add(new CrawlPageSnapshot(
                page.Url,
                NormalizeUrlKey(page.Url),
                page.StatusCode,
                page.RenderedPath,
                renderedHtml?.Html,
                renderedHtml?.Sha256,
                CaptureAssets(page.Assets)));
        }

        var mergedPages = pages
            .GroupBy(page => page.UrlKey, StringComparer.Ordinal)
            .Select(MergeDuplicatePages)
            .OrderBy(page => page.UrlKey, StringComparer.Ordinal)
            .ToArray();

        return new CrawlSnapshot(
            manifest.BaseUrl,
            NormalizeUrlKey(manifest.BaseUrl),
            mergedPages);
    }

    public static async Task<CrawlComparisonResult> CompareAsync(
        CrawlManifest previousManifest,
        DirectoryInfo previousCloneOutRoot,
        CrawlManifest refreshedManifest,
        DirectoryInfo refreshedCloneOutRoot,
        CancellationToken cancellationToken = default)
    {
        var previous = await CaptureSnapshotAsync(previousManifest, previousCloneOutRoot, cancellationToken).ConfigureAwait(false);
        var refreshed = await CaptureSnapshotAsync(refreshedManifest, refreshedCloneOutRoot, cancellationToken).ConfigureAwait(false);
        return Compare(previous, refreshed);
    }

    public static CrawlComparisonResult Compare(CrawlSnapshot previous, CrawlSnapshot refreshed)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(refreshed);

        // ToDictionary throws on a repeated UrlKey, so a snapshot built by hand must also have
        // unique page keys.
        var previousPages = previous.Pages.ToDictionary(page => page.UrlKey, StringComparer.Ordinal);
        var refreshedPages = refreshed.Pages.ToDictionary(page => page.UrlKey, StringComparer.Ordinal);
        var allPageKeys = previousPages.Keys
            .Concat(refreshedPages.Keys)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal);

        var addedPages = new List<CrawlPageDelta>();
        var removedPages = new List<CrawlPageDelta>();
        var statusChangedPages = new List<CrawlPageDelta>();
        var renderedHtmlChangedPages = new List<CrawlPageDelta>();
        var addedAssets = new List<CrawlAssetDelta>();
        var removedAssets = new List<CrawlAssetDelta>();
        var contentTypeChangedAssets = new List<CrawlAssetDelta>();

        foreach (var key in allPageKeys)
        {
            var existsPrevious = previousPages.TryGetValue(key, out var previousPage);
            var existsRefreshed = refreshedPages.TryGetValue(key, out var refreshedPage);

            if (!existsPrevious && refreshedPage is not null)
            {
                addedPages.Add(new CrawlPageDelta(CrawlPageDeltaKind.Added, key, null, refreshedPage));
                continue;
            }

            if (!existsRefreshed && previousPage is not null)
            {
                removedPages.Add(new CrawlPageDelta(CrawlPageDeltaKind.Removed, key, previousPage, null));
                continue;
            }

            // Only reached if a dictionary holds a null page, and such a key is ignored.
            if (previousPage is null || refreshedPage is null)
            {
                continue;
            }

            // Checks are independent, so one page can land in both the status list and the HTML
            // list.
            if (previousPage.StatusCode != refreshedPage.StatusCode)
            {
                statusChangedPages.Add(new CrawlPageDelta(CrawlPageDeltaKind.StatusChanged, key, previousPage, refreshedPage));
            }

            // Two null hashes (no rendered file on either side) count as equal, while a null hash
            // against a real hash counts as a change.
            if (!string.Equals(previousPage.RenderedHtmlSha256, refreshedPage.RenderedHtmlSha256, StringComparison.Ordinal))
            {
                renderedHtmlChangedPages.Add(new CrawlPageDelta(CrawlPageDeltaKind.RenderedHtmlChanged, key, previousPage, refreshedPage));
            }

            // Assets are compared only for pages present on both sides. Assets of added or removed
            // pages produce no asset deltas.
            CompareAssets(previousPage, refreshedPage, addedAssets, removedAssets, contentTypeChangedAssets);
        }

        return new CrawlComparisonResult(
            previous,
            refreshed,
            addedPages,
            removedPages,
            statusChangedPages,
            renderedHtmlChangedPages,
            addedAssets,
            removedAssets,
            contentTypeChangedAssets);
    }

    public static string NormalizeUrlKey(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (!url.IsAbsoluteUri)
        {
            return url.OriginalString;
        }

        var builder = new UriBuilder(url)
        {
            Fragment = string.Empty,
            Host = url.Host.ToLowerInvariant(),
            Scheme = url.Scheme.ToLowerInvariant(),
            Port = IsDefaultPort(url) ? -1 : url.Port,
        };

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, the form the page hash comparison depends on.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> value)
    {
        return Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    }

    /// <summary>
    /// Appends to the caller's lists. Each delta records the refreshed page's key and URL as the
    /// page identity. ToDictionary needs unique asset keys, which CaptureAssets and
    /// MergeDuplicatePages ensure.
    /// </summary>
    private static void CompareAssets(
        CrawlPageSnapshot previousPage,
        CrawlPageSnapshot refreshedPage,
        List<CrawlAssetDelta> addedAssets,
        List<CrawlAssetDelta> removedAssets,
        List<CrawlAssetDelta> contentTypeChangedAssets)
    {
        var previousAssets = previousPage.Assets.ToDictionary(asset => asset.UrlKey, StringComparer.Ordinal);
        var refreshedAssets = refreshedPage.Assets.ToDictionary(asset => asset.UrlKey, StringComparer.Ordinal);

        foreach (var assetKey in previousAssets.Keys
            .Concat(refreshedAssets.Keys)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal))
        {
            var hadPreviousAsset = previousAssets.TryGetValue(assetKey, out var previousAsset);
            var hadRefreshedAsset = refreshedAssets.TryGetValue(assetKey, out var refreshedAsset);

            if (!hadPreviousAsset && refreshedAsset is not null)
            {
                addedAssets.Add(new CrawlAssetDelta(
                    CrawlAssetDeltaKind.Added,
                    refreshedPage.UrlKey,
                    refreshedPage.Url,
                    assetKey,
                    null,
                    refreshedAsset));
                continue;
            }

            if (!hadRefreshedAsset && previousAsset is not null)
            {
                removedAssets.Add(new CrawlAssetDelta(
                    CrawlAssetDeltaKind.Removed,
                    refreshedPage.UrlKey,
                    refreshedPage.Url,
                    assetKey,
                    previousAsset,
                    null));
                continue;
            }

            if (previousAsset is null || refreshedAsset is null)
            {
                continue;
            }

            // Both arrays are distinct and ordinal-sorted, so SequenceEqual acts as set equality.
            // For example, ["text/css"] against ["text/css","text/plain"] is a change.
            if (!previousAsset.ContentTypes.SequenceEqual(refreshedAsset.ContentTypes, StringComparer.Ordinal))
            {
                contentTypeChangedAssets.Add(new CrawlAssetDelta(
                    CrawlAssetDeltaKind.ContentTypeChanged,
                    refreshedPage.UrlKey,
                    refreshedPage.Url,
                    assetKey,
                    previousAsset,
                    refreshedAsset));
            }
        }
    }

    /// <summary>
    /// Assets whose URLs normalize to the same key collapse into one. The representative URL is the
    /// ordinal-smallest absolute URI in the group. Content types are trimmed and lowered, blanks
    /// are dropped, and the rest are deduplicated and sorted.
    /// </summary>
    private static IReadOnlyList<CrawlAssetSnapshot> CaptureAssets(IEnumerable<AssetReference> assets)
    {
        return assets
            .Select(asset => new
            {
                Asset = asset,
                UrlKey = NormalizeUrlKey(asset.Url),
                ContentType = NormalizeContentType(asset.ContentType),
            })
            .GroupBy(asset => asset.UrlKey, StringComparer.Ordinal)
            .Select(group =>
            {
                var representative = group
                    .Select(item => item.Asset)
                    .OrderBy(asset => asset.Url.AbsoluteUri, StringComparer.Ordinal)
                    .First();

                var contentTypes = group
                    .Select(item => item.ContentType)
                    .Where(contentType => contentType is not null)
                    .Cast<string>()
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(contentType => contentType, StringComparer.Ordinal)
                    .ToArray();

                return new CrawlAssetSnapshot(representative.Url, group.Key, contentTypes);
            })
            .OrderBy(asset => asset.UrlKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Among pages sharing a key, the first by RenderedPath and then by absolute URI supplies the
    /// URL, status, path and HTML hash. A null RenderedPath sorts before any path under
    /// StringComparer.Ordinal. GroupBy never yields an empty group, so index 0 exists.
    /// </summary>
    private static CrawlPageSnapshot MergeDuplicatePages(IEnumerable<CrawlPageSnapshot> pages)
    {
        var orderedPages = pages
            .OrderBy(page => page.RenderedPath, StringComparer.Ordinal)
            .ThenBy(page => page.Url.AbsoluteUri, StringComparer.Ordinal)
            .ToArray();
        var first = orderedPages[0];
        var mergedAssets = orderedPages
            .SelectMany(page => page.Assets)
            .GroupBy(asset => asset.UrlKey, StringComparer.Ordinal)
            .Select(group =>
            {
                var firstAsset = group
                    .OrderBy(asset => asset.Url.AbsoluteUri, StringComparer.Ordinal)
                    .First();
                // The kept asset takes the union of content types from every duplicate, re-sorted
                // so later SequenceEqual comparisons stay order-independent.
                return firstAsset with
                {
                    ContentTypes = group
                        .SelectMany(asset => asset.ContentTypes)
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(contentType => contentType, StringComparer.Ordinal)
                        .ToArray(),
                };
            })
            .OrderBy(asset => asset.UrlKey, StringComparer.Ordinal)
            .ToArray();

        return first with { Assets = mergedAssets };
    }

    private static async Task<RenderedHtmlSnapshot?> ReadRenderedHtmlAsync(
        DirectoryInfo cloneOutRoot,
        string? renderedPath,
        CancellationToken cancellationToken)
    {
        var resolvedPath = ResolvePathUnder(cloneOutRoot, renderedPath);
        if (resolvedPath is null || !File.Exists(resolvedPath))
        {
            return null;
        }

        // The hash covers the raw bytes, so an encoding-only difference still counts as changed
        // even though the text is decoded as UTF-8 regardless of any declared charset.
        var bytes = await File.ReadAllBytesAsync(resolvedPath, cancellationToken).ConfigureAwait(false);
        return new RenderedHtmlSnapshot(
            Encoding.UTF8.GetString(bytes),
            Sha256Hex(bytes));
    }

    /// <summary>
    /// Forward slashes in relative paths become the platform separator before combining with the
    /// root, and rooted paths are used as given. After GetFullPath collapses "..", the result must
    /// begin with the root plus a trailing separator. So with root "/out", "../x.html" gives null,
    /// and "/out2/a" cannot pass as being under "/out". The prefix test ignores case.
    /// </summary>
    private static string? ResolvePathUnder(DirectoryInfo rootDirectory, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var rootPath = Path.GetFullPath(rootDirectory.FullName)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var combined = Path.IsPathRooted(path)
            ? Path.GetFullPath(path)
            : Path.GetFullPath(Path.Combine(rootDirectory.FullName, path.Replace('/', Path.DirectorySeparatorChar)));

        if (!combined.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return combined;
    }

    private static string? NormalizeContentType(string? contentType)
    {
        // " Text/HTML " becomes "text/html", and whitespace-only gives null. Parameters such as ";
        // charset=utf-8" stay part of the value.
        return string.IsNullOrWhiteSpace(contentType) ? null : contentType.Trim().ToLowerInvariant();
    }

    private static bool IsDefaultPort(Uri url)
    {
        // A port counts as default only with its own scheme, so https on port 80 keeps the port in
        // the key.
        return (url.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && url.Port == 80)
            || (url.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && url.Port == 443);
    }

    /// <summary>
    /// Holds the decoded HTML together with the hex SHA-256 of the bytes it was read from.
    /// </summary>
    private sealed record RenderedHtmlSnapshot(string Html, string Sha256);
}

internal sealed record CrawlSnapshot(
    Uri BaseUrl,
    string BaseUrlKey,
    IReadOnlyList<CrawlPageSnapshot> Pages)
{
    public static Task<CrawlSnapshot> CreateAsync(
        SiteProject project,
        CrawlManifest manifest,
        CancellationToken cancellationToken = default)
    {
        // Reads rendered files under the project's CloneOutRoot, so the manifest's rendered paths
        // must resolve there.
        return CrawlComparer.CaptureSnapshotAsync(manifest, project.CloneOutRoot, cancellationToken);
    }
}
