/*
 * Mirrors a crawl into the project's mirror root in three passes. First it reads the crawl
 * manifest and queues every page asset and reusable captured asset that passes the scheme check
 * and the block filter. It also works out each page's local path and the paths of its aliases
 * before anything is rewritten. Then it drains the queue in parallel batches, taking bodies from
 * the capture cache or a paced HTTP fetch, recording each outcome in the fetch state store and
 * queuing assets named by downloaded styles. Last, it rewrites and writes pages and assets against
 * the collected local paths, then writes the mirror manifest. The queue, the downloaded
 * dictionary, the pacer and the finished counter are shared by all parallel workers.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Serialization;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// The download stage: mirrors a crawl's rendered pages and their assets under the project's
/// mirror root. Captured response bodies are reused; what the capture lacks is fetched, paced and
/// at most MaxConcurrentDownloads at a time. Pages, styles and scripts are rewritten to point at the
/// local copies. A failed asset is recorded and the run goes on.
/// </summary>
public sealed partial class SiteDownloader : ISiteDownloader
{
    /// <summary>
    /// The manifest is written at the top of the mirror root, beside the mirrored files.
    /// </summary>
    private const string MirrorManifestFileName = "mirror.v2.json";
    private readonly Action<string>? _log;
    private readonly IProgress<CloneProgress>? _progress;

    /// <summary>
    /// Both arguments may be null: every use goes through ?., so a null log or progress simply
    /// reports nothing.
    /// </summary>
    public SiteDownloader(Action<string>? log = null, IProgress<CloneProgress>? progress = null)
    {
        _log = log;
        _progress = progress;
    }

    /// <summary>
    /// Returns the manifest it also writes to disk. A failed asset is logged and recorded and the
    /// run goes on. A cancellation raised by the run's own token is not caught and ends the run.
    /// </summary>
    public async Task<MirrorManifest> DownloadAsync(DownloadRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var project = request.Project;
        var options = request.Options;
        // The crawl's BaseUrl decides which URLs count as same-site and which go under _external
        // in the mirror.
        var crawl = await ManifestJson.ReadCrawlManifestAsync(request.CrawlManifestFile, cancellationToken).ConfigureAwait(false);
        var baseUrl = crawl.BaseUrl;
        var mirrorRoot = project.MirrorRoot;
        // The mirror root must exist before the fetch state store opens in it and before any file
        // is written.
        mirrorRoot.Create();
        Log("mirror start: " + mirrorRoot.FullName);
        _progress?.Report(new CloneProgress(CloneStage.ScanResources, 0, null, "Scanning pages for resources"));

        // Bodies found in this cache skip both the pacer and the network.
        var cache = await CapturedResponseBodyCache.LoadAsync(project.CloneOutRoot, cancellationToken).ConfigureAwait(false);
        var filter = new BlockedAssetFilter(options);
        var queue = new AssetDownloadQueue();
        // TryQueue drops assets whose scheme is not supported or that IsDownloadable refuses under
        // the block filter.
        foreach (var asset in crawl.Pages.SelectMany(page => page.Assets).Concat(cache.GetReusableAssetReferences(baseUrl)))
        {
            TryQueue(queue, asset, filter, baseUrl, options);
        }

        // Page paths are known before any rewrite, so links between mirrored pages resolve locally.
        var pagePaths = crawl.Pages.Select(page => (Page: page, Path: PagePath(page.Url, baseUrl))).ToArray();
        // Ordinal set of every page's mirror path, passed to the rewriter so links to mirrored
        // pages can point at local files.
        var knownPages = pagePaths.Select(page => page.Path).ToHashSet(StringComparer.Ordinal);
        // Maps an alias's page path to the path of the page that lists it. For example, alias /old
        // on page /new maps "old/index.html" to "new/index.html". TryAdd keeps the first page that
        // claims an alias, and later claims are ignored.
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (page, path) in pagePaths)
        {
            foreach (var alias in page.AliasUrls)
            {
                aliases.TryAdd(PagePath(alias, baseUrl), path);
            }
        }

        // InitializeAsync must finish before any Record call. The using disposes the store when
        // the method returns.
        using var stateStore = new MirrorFetchStateStore(mirrorRoot);
        await stateStore.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // A request that outlives HttpTimeout surfaces as an OperationCanceledException while the
        // run's token is still live. The catch filter below treats that as an asset failure.
        using var httpClient = new HttpClient { Timeout = options.HttpTimeout };
        using var mirrorClient = new HttpMirrorHttpClient(httpClient);
        // One pacer for the whole run, so the rate limit and any Retry-After hold apply across all
        // parallel workers together.
        var pacer = new MirrorHttpRequestPacer();
        // Keyed by CanonicalKey, so a second success for the same key replaces the first.
        var downloaded = new ConcurrentDictionary<string, DownloadedAsset>(StringComparer.Ordinal);
        // Counts finished assets, failures included. It is incremented only through Interlocked
        // because workers run in parallel.
        var finished = 0;

        // New assets found in downloaded styles join the queue, so the drain repeats until a pass
        // adds nothing.
        for (var drained = 0; drained < queue.Count;)
        {
            // Each pass takes only the items added since the last pass. For example, 10 queued
            // assets form the first batch and drained becomes 10. If styles then add 3,
            // queue.Count is 13, the second batch is items 10 to 12, and the loop stops once
            // drained equals Count.
            var batch = queue.Items.Skip(drained).ToArray();
            drained += batch.Length;
            // Math.Max keeps the degree of parallelism at least 1, so a setting of zero or less
            // downloads one asset at a time.
            await Parallel.ForEachAsync(
                batch,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.MaxConcurrentDownloads), CancellationToken = cancellationToken },
                async (asset, token) =>
                {
                    // The path is computed before the fetch, so failure records carry it too.
                    // isPage is false and the asset's content type serves as the extension hint.
                    var localPath = MirrorPathMapper.ToLocalPath(asset.Url, baseUrl, false, asset.ContentType);
                    try
                    {
                        // Only cache misses wait for a pacer slot. ObserveResponse then records
                        // any Retry-After from the live response, holding back later requests.
                        var response = await cache.TryGetAsync(asset.Url, token).ConfigureAwait(false);
                        if (response is null)
                        {
                            await pacer.WaitForRequestSlotAsync(options, token).ConfigureAwait(false);
                            response = await mirrorClient.GetAsync(asset.Url, token).ConfigureAwait(false);
                            pacer.ObserveResponse(response);
                        }

                        // Any status outside 200–299, such as 404 or 503, is recorded as a
                        // failure. That asset is never written to the mirror.
                        if (response.StatusCode is < 200 or > 299)
                        {
                            Log($"mirror asset failed: {response.StatusCode} {asset.Url.AbsoluteUri}");
                            await stateStore.RecordFailureAsync(asset.Url, localPath, response.StatusCode, $"HTTP {response.StatusCode}", token).ConfigureAwait(false);
                        }
                        else
                        {
                            // Successful bodies are kept in memory until every pass has finished,
                            // because the rewrite needs the complete set of local paths.
                            downloaded[AssetDownloadQueue.CanonicalKey(asset.Url)] = new DownloadedAsset(asset, localPath, response);
                            await stateStore.RecordSuccessAsync(asset.Url, localPath, response, response.Content, token).ConfigureAwait(false);
                            // Styles found here go into the queue and are fetched in the next pass
                            // of the outer loop.
                            QueueStyleReferences(queue, asset.Url, localPath, response, filter, baseUrl, options);
                        }
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException || !token.IsCancellationRequested)
                    {
                        // A timeout surfaces as a cancellation that the run's own token did not ask for.
                        Log($"mirror asset failed: {asset.Url.AbsoluteUri}: {exception.Message}");
                        // A thrown failure has no status code, so null is recorded with the
                        // exception message.
                        await stateStore.RecordFailureAsync(asset.Url, localPath, null, exception.Message, token).ConfigureAwait(false);
                    }

                    var count = Interlocked.Increment(ref finished);
                    // The total is read at report time and can grow between reports as styles add
                    // assets.
                    _progress?.Report(new CloneProgress(CloneStage.DownloadAssets, count, queue.Count, $"Downloaded {count} of {queue.Count} assets"));
                }).ConfigureAwait(false);
        }

        // Snapshot of canonical key to local path, taken after every pass. The rewriter uses it to
        // point references at local copies.
        var knownAssets = downloaded.ToDictionary(pair => pair.Key, pair => pair.Value.LocalPath, StringComparer.Ordinal);
        var rewriter = new MirrorContentRewriter();
        // Without ReplayBootstrapEnabled, pages get only the content rewrite.
        var bootstrap = options.ReplayBootstrapEnabled
            ? new MirrorReplayBootstrapRewriter(new MirrorReplayBootstrapOptions { Enabled = true, ReplayEndpointPath = options.ReplayEndpointPath })
            : null;
        // Every rewrite shares the same base URL, hydration setting, page set, aliases and asset
        // map. Only the URL, path, content type and page flag vary.
        MirrorRewriteContext Context(Uri url, string path, string contentType, bool isPage) =>
            new(url, path, contentType, isPage, baseUrl, options.DisableHydration, knownPages, aliases, knownAssets, PreserveUnknownAssetReferences: true);

        var pages = new List<RenderedPage>();
        foreach (var (page, path) in pagePaths)
        {
            // RenderedPath is relative to CloneOutRoot. When it is null, the combine still gets a
            // string, and the next check skips the page.
            var renderedFile = Path.Combine(project.CloneOutRoot.FullName, page.RenderedPath ?? string.Empty);
            // A skipped page is left out of the manifest's page list, though its path stays in
            // knownPages for links.
            if (page.RenderedPath is null || !File.Exists(renderedFile))
            {
                Log("mirror page skipped, no rendered HTML: " + page.Url.AbsoluteUri);
                continue;
            }

            var context = Context(page.Url, path, "text/html", isPage: true);
            // The rendered HTML is rewritten as text/html first; the replay bootstrap, when
            // enabled, then works on that output.
            var html = await rewriter.RewriteAsync(context, await File.ReadAllBytesAsync(renderedFile, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            if (bootstrap is not null)
            {
                html = await bootstrap.RewriteAsync(context, html, cancellationToken).ConfigureAwait(false);
            }

            await WriteAsync(mirrorRoot, path, html, cancellationToken).ConfigureAwait(false);
            // In the manifest, RenderedPath now holds the page's mirror-relative path instead of
            // its clone-out path.
            pages.Add(page with { RenderedPath = path });
            // The total counts skipped pages as well, so the final count can stay below it.
            _progress?.Report(new CloneProgress(CloneStage.RewriteHtml, pages.Count, pagePaths.Length, $"Rewrote {pages.Count} of {pagePaths.Length} pages"));
        }

        var assets = new List<MirroredAsset>();
        // Ordering by local path makes the write order and the manifest's asset list independent
        // of the order in which parallel downloads finished.
        foreach (var (asset, localPath, response) in downloaded.Values.OrderBy(item => item.LocalPath, StringComparer.Ordinal))
        {
            // The served content type wins; the type the crawl noted is used only when the
            // response gives none.
            var contentType = response.ContentType ?? asset.ContentType;
            // Styles and scripts are rewritten; any other content comes back as the same bytes.
            var content = await rewriter.RewriteAsync(Context(asset.Url, localPath, contentType ?? string.Empty, isPage: false), response.Content, cancellationToken).ConfigureAwait(false);
            await WriteAsync(mirrorRoot, localPath, content, cancellationToken).ConfigureAwait(false);
            // The recorded length is that of the rewritten bytes, which for styles and scripts can
            // differ from the downloaded body.
            assets.Add(new MirroredAsset(asset.Url, localPath, contentType, content.LongLength, response.FromHarCache));
        }

        _progress?.Report(new CloneProgress(CloneStage.WriteArtifacts, 0, 1, "Writing the mirror manifest"));
        // The manifest path is mirror.v2.json under the mirror root.
        var manifest = new MirrorManifest(
            DateTimeOffset.UtcNow,
            mirrorRoot,
            pages,
            assets,
            new FileInfo(Path.Combine(mirrorRoot.FullName, MirrorManifestFileName)));
        await ManifestJson.WriteMirrorManifestAsync(manifest, cancellationToken).ConfigureAwait(false);
        _progress?.Report(new CloneProgress(CloneStage.WriteArtifacts, 1, 1, $"Mirrored {pages.Count} pages and {assets.Count} assets"));
        Log($"mirror complete: pages={pages.Count} assets={assets.Count}");
        return manifest;
    }

    private static string PagePath(Uri url, Uri baseUrl) =>
        MirrorPathMapper.NormalizeRelativePath(MirrorPathMapper.ToLocalPath(url, baseUrl, true, null));

    private static void TryQueue(AssetDownloadQueue queue, AssetReference asset, BlockedAssetFilter filter, Uri baseUrl, DownloadOptions options)
    {
        if (MirrorUrlPolicy.IsSupportedScheme(asset.Url, options) && AssetDownloadQueue.IsDownloadable(asset, filter, baseUrl))
        {
            queue.TryEnqueue(asset);
        }
    }

    /// <summary>
    /// Styles name further assets (images, fonts, imported styles) that a page may never have
    /// loaded; they are queued too.
    /// </summary>
    private static void QueueStyleReferences(AssetDownloadQueue queue, Uri styleUrl, string localPath, MirrorHttpResponse response, BlockedAssetFilter filter, Uri baseUrl, DownloadOptions options)
    {
        // A response counts as a style when its local path ends in .css or its content type
        // contains "css"; any other asset returns here.
        if (!localPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
            && response.ContentType?.Contains("css", StringComparison.OrdinalIgnoreCase) != true)
        {
            return;
        }

        // The body is decoded as UTF-8, and each url(...) or @import match yields one reference.
        foreach (Match match in StyleReferenceRegex().Matches(Encoding.UTF8.GetString(response.Content)))
        {
            var reference = match.Groups["url"].Value.Trim();
            if (!reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                && !reference.StartsWith('#')
                && Uri.TryCreate(styleUrl, reference, out var url))
            {
                TryQueue(queue, new AssetReference(url), filter, baseUrl, options);
            }
        }
    }

    private static async Task WriteAsync(DirectoryInfo mirrorRoot, string localPath, byte[] content, CancellationToken cancellationToken)
    {
        // Local paths use '/', so they are converted to the platform separator. Any missing
        // folders on the way are created first.
        var file = Path.Combine(mirrorRoot.FullName, localPath.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllBytesAsync(file, content, cancellationToken).ConfigureAwait(false);
    }

    private void Log(string message) => _log?.Invoke(message);

    /// <summary>
    /// Keeps the queued reference, its mirror path and the response together until the rewrite
    /// pass.
    /// </summary>
    private sealed record DownloadedAsset(AssetReference Asset, string LocalPath, MirrorHttpResponse Response);

    [GeneratedRegex(@"url\(\s*[""']?(?<url>[^""')]+)[""']?\s*\)|@import\s+[""'](?<url>[^""']+)[""']", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StyleReferenceRegex();
}
