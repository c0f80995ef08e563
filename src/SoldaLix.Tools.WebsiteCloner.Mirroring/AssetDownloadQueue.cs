using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Thread-safe count-driven queue for mirrored asset downloads. Callers may add newly discovered
/// assets between drains; callers can enumerate existing items concurrently because enumeration
/// happens over a snapshot.
/// </summary>
public sealed class AssetDownloadQueue
{
    private readonly List<AssetReference> _items = [];
    /// <summary>
    /// Keys are canonical URLs compared case-insensitively, so two URLs differing only in path case
    /// count as the same asset.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <summary>Gets a point-in-time snapshot of queued assets.</summary>
    public IReadOnlyList<AssetReference> Items
    {
        get
        {
            lock (_gate)
            {
                // Copies under the lock so callers can enumerate while other threads keep
                // enqueuing.
                return _items.ToArray();
            }
        }
    }

    /// <summary>Gets the current queued item count.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _items.Count;
            }
        }
    }

    /// <summary>Returns the queued asset at the supplied index.</summary>
    /// <param name="index">Zero-based queue index.</param>
    /// <returns>Asset reference.</returns>
    public AssetReference GetAt(int index)
    {
        // Throws ArgumentOutOfRangeException outside 0..Count-1; callers draining by index should
        // re-read Count, since it can grow between calls.
        lock (_gate)
        {
            return _items[index];
        }
    }

    /// <summary>
    /// Adds an asset when its normalized URL has not already been queued.
    /// </summary>
    /// <param name="asset">Asset reference to enqueue.</param>
    /// <returns><see langword="true"/> when newly queued; otherwise <see langword="false"/>.</returns>
    public bool TryEnqueue(AssetReference asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        lock (_gate)
        {
            // Key is computed inside the lock only for ordering with the set; it depends on
            // nothing shared.
            string key = CanonicalKey(asset.Url);

            // A duplicate key leaves the first-seen asset in place; later duplicates, even with a
            // different content type, are dropped.
            if (!_seen.Add(key))
            {
                return false;
            }

            _items.Add(asset);
            return true;
        }
    }

    /// <summary>Creates a queue of distinct assets discovered across rendered pages.</summary>
    public static AssetDownloadQueue FromPages(
        IEnumerable<RenderedPage> pages,
        BlockedAssetFilter? filter = null,
        Uri? baseUrl = null)
    {
        ArgumentNullException.ThrowIfNull(pages);

        AssetDownloadQueue queue = new();

        // Assets keep page order, then in-page order, so the first page to reference a URL decides
        // which reference is kept.
        foreach (AssetReference asset in pages.SelectMany(page => page.Assets))
        {
            if (IsDownloadable(asset, filter, baseUrl))
            {
                queue.TryEnqueue(asset);
            }
        }

        return queue;
    }

    /// <summary>Returns the distinct downloadable assets from an asset collection.</summary>
    public static IReadOnlyList<AssetReference> Distinct(
        IEnumerable<AssetReference> assets,
        BlockedAssetFilter? filter = null,
        Uri? baseUrl = null)
    {
        // Same filtering and de-duplication as FromPages, but returns a snapshot instead of the
        // live queue.
        AssetDownloadQueue queue = new();

        foreach (AssetReference asset in assets)
        {
            if (IsDownloadable(asset, filter, baseUrl))
            {
                queue.TryEnqueue(asset);
            }
        }

        return queue.Items;
    }

    /// <summary>Determines whether an asset should be queued as a binary/media download.</summary>
    public static bool IsDownloadable(
        AssetReference asset,
        BlockedAssetFilter? filter = null,
        Uri? baseUrl = null)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // A relative URL is resolved against the base URL first, since its file flag, path and host
        // can only be read once it is absolute.
        if (!asset.Url.IsAbsoluteUri && baseUrl is not null)
        {
            asset = asset with { Url = new Uri(baseUrl, asset.Url) };
        }

        if (IsDocumentAsset(asset, baseUrl))
        {
            return false;
        }

        return filter is null || filter.IsAllowed(asset);
    }

    /// <summary>Normalizes a URL for queue identity comparisons.</summary>
    public static string CanonicalKey(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        // Relative URIs have no scheme or host to normalize, so their text is used as the key
        // unchanged.
        if (!url.IsAbsoluteUri)
        {
            return url.ToString();
        }

        var builder = new UriBuilder(url)
        {
            Scheme = url.Scheme.ToLowerInvariant(),
            Host = url.Host.ToLowerInvariant(),
            Fragment = string.Empty
        };

        return builder.Uri.AbsoluteUri;
    }

    private static bool IsDocumentAsset(AssetReference asset, Uri? baseUrl)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // Local file URLs are never treated as documents, even with an .html extension.
        if (asset.Url.IsFile)
        {
            return false;
        }

        string extension = Path.GetExtension(asset.Url.AbsolutePath);
        string? contentType = asset.ContentType;

        // A declared content type wins over the extension: any non-HTML type, even on "page.html",
        // makes the asset downloadable.
        if (!string.IsNullOrWhiteSpace(contentType) &&
            (contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase) ||
             contentType.Contains("application/xhtml+xml", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(contentType))
        {
            return false;
        }

        // With no content type, a trailing slash or an extension-less path such as "/about" is
        // assumed to be a page.
        if (asset.Url.AbsolutePath.EndsWith("/", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(extension))
        {
            return true;
        }

        return extension.Equals(".html", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".htm", StringComparison.OrdinalIgnoreCase);
    }
}
