/*
 * Crawls a site through a browser page crawler and writes each accepted page's HTML under the
 * clone output root. The crawl starts from seeds built from the start URL and sitemap discovery.
 * SpiderAsync drives the whole run in order: an optional authorization crawl, a bounded queue loop
 * that renders pages and enqueues in-scope links, an optional checkpoint crawl, then the capture
 * artifacts and the crawl manifest. Kept pages and the authorization page feed the traffic, route
 * and browser-state files, while only rendered pages appear in the crawl manifest. The page
 * crawler's session is completed in a finally block, so it is closed on success, cancellation or
 * failure.
 */
namespace SoldaLix.Tools.WebsiteCloner.Crawling;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LinkedResourcePolicy = Core.Assets.LinkedResourcePolicy;
using CrawlerOptions = Core.Models.CrawlerOptions;
using CrawlEntry = Core.Models.CrawlEntry;
using CrawlManifest = Core.Models.CrawlManifest;
using RenderedPage = Core.Models.RenderedPage;
using SpiderRequest = Core.Models.SpiderRequest;
using CloneProgress = Core.Stages.CloneProgress;
using CloneStage = Core.Stages.CloneStage;
using ISiteSpider = Core.Stages.ISiteSpider;

public sealed class SiteSpider : ISiteSpider
{
	/// <summary>
	/// Fetches and renders one URL per call; it is shared by the authorization, loop and checkpoint
	/// crawls.
	/// </summary>
	private readonly ISpiderPageCrawler _pageCrawler;
	/// <summary>
	/// Supplies extra seed URLs from the site's sitemaps before the queue is filled.
	/// </summary>
	private readonly ISitemapUrlDiscoverer _sitemapDiscoverer;
	/// <summary>
	/// Optional sink for progress lines; null makes Log a no-op.
	/// </summary>
	private readonly Action<string>? _log;
	private readonly IProgress<CloneProgress>? _progress;

	/// <summary>
	/// Chains to the log overload with null, which in turn builds a PlaywrightPageCrawler and the
	/// default HTTP sitemap discoverer.
	/// </summary>
	public SiteSpider()
		: this(null)
	{
	}

	public SiteSpider(Action<string>? log)
		: this(new PlaywrightPageCrawler(), log: log)
	{
	}

	/// <summary>
	/// Only pageCrawler is required; a null sitemapDiscoverer falls back to
	/// HttpSitemapUrlDiscoverer, and a null log or progress silences that output.
	/// </summary>
	public SiteSpider(
		ISpiderPageCrawler pageCrawler,
		ISitemapUrlDiscoverer? sitemapDiscoverer = null,
		Action<string>? log = null,
		IProgress<CloneProgress>? progress = null)
	{
		_pageCrawler = pageCrawler ?? throw new ArgumentNullException(nameof(pageCrawler));
		_sitemapDiscoverer = sitemapDiscoverer ?? new HttpSitemapUrlDiscoverer();
		_log = log;
		_progress = progress;
	}

	public async Task<CrawlManifest> SpiderAsync(
		SpiderRequest request,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		Log($"spider start: {request.StartUrl.AbsoluteUri}");
		_progress?.Report(new CloneProgress(CloneStage.Spider, 0, null, "Preparing browser crawl"));
		// Output folders are created up front; "http-bodies" must match CaptureBodyRoot and the
		// CaptureBodyRelativeRoot passed with every page request.
		Directory.CreateDirectory(request.Project.CloneOutRoot.FullName);
		Directory.CreateDirectory(Path.Combine(request.Project.CloneOutRoot.FullName, "rendered"));
		Directory.CreateDirectory(Path.Combine(request.Project.CloneOutRoot.FullName, "screenshots"));
		Directory.CreateDirectory(Path.Combine(request.Project.CloneOutRoot.FullName, "http-bodies"));

		// Holds every page whose traffic and browser state go into the capture artifacts,
		// including the authorization page, so it can be longer than renderedPages.
		var capturedPages = new List<CrawledPage>();
		try
		{
			// Throws on a non-2xx authorization response before any sitemap work or page crawl
			// starts.
			var authorized = await VerifyAuthorizationAsync(request, cancellationToken).ConfigureAwait(false);
			if (authorized is not null)
			{
				capturedPages.Add(authorized);
			}

			var renderedPages = new List<RenderedPage>();
			FileInfo? capturedHar = null;
			var scope = CrawlPathScope.FromStartUrl(request.StartUrl);
			var checkpointCompleted = false;
			Log($"spider sitemap discovery: {request.StartUrl.AbsoluteUri}");
			var sitemapUrls = await _sitemapDiscoverer
				.DiscoverAsync(request.StartUrl, request.Options, cancellationToken)
				.ConfigureAwait(false);
			// The seed plan may also name a checkpoint URL that must be crawled successfully
			// before the run can finish.
			var seedPlan = CrawlSeedPlanner.CreateInitialPlan(request.StartUrl, request.Options, sitemapUrls);
			Log($"spider seeds: {seedPlan.InitialUrls.Count}");
			var checkpointUrl = seedPlan.CheckpointUrl;
			var queue = new CrawlQueue();
			foreach (var url in seedPlan.InitialUrls)
			{
				queue.Enqueue(url);
			}

			// Pages skipped for being out of scope are never added to renderedPages, so they do
			// not count toward this limit.
			var maxPages = CrawlLimitPolicy.EffectiveMaxPages(request.Options);
			while (queue.TryDequeueEntry(out var entry) && renderedPages.Count < maxPages)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Canonical keys are compared so that spelling differences between the queued URL
				// and the planned checkpoint URL still match.
				var isCheckpointPage = checkpointUrl is not null
					&& SpiderUri.CanonicalKey(entry.Url) == SpiderUri.CanonicalKey(checkpointUrl);
				Log($"spider page start: {entry.Url.AbsoluteUri}");

				// HAR capture is requested while no page has been rendered yet, so if the first
				// page is skipped as out of scope, the next one asks for HAR again.
				var crawled = await _pageCrawler.CrawlAsync(
					CreatePageCrawlRequest(
						request,
						entry.Url,
						entry.Referrer,
						renderedPages.Count == 0,
						isCheckpointPage
							? SpiderCrawlPurpose.Checkpoint
							: SpiderCrawlPurpose.Page),
					cancellationToken).ConfigureAwait(false);
				Log($"spider page done: {crawled.StatusCode} {crawled.Url.AbsoluteUri} " +
					$"links={crawled.Links.Count} assets={crawled.Assets.Count} traffic={crawled.HttpExchanges?.Count ?? 0}");
				var pageMappedFromRequestedStartUrl = renderedPages.Count == 0
					&& SameUrlWithoutFragment(entry.Url, request.StartUrl);
				var materialized = pageMappedFromRequestedStartUrl
					? crawled with { Url = request.StartUrl }
					: crawled;
				// For every other page the final URL is checked, so a redirect that leaves the
				// start URL's scope drops the page, its links and its traffic.
				if (!scope.IsInScope(materialized.Url))
				{
					Log($"spider page skipped: resolved outside scope {entry.Url.AbsoluteUri} -> {materialized.Url.AbsoluteUri}");
					continue;
				}

				if (!SameUrlWithoutFragment(materialized.Url, crawled.Url))
				{
					Log($"spider page mapped: {crawled.Url.AbsoluteUri} -> {materialized.Url.AbsoluteUri}");
				}

				// Only the first HAR file seen is kept for the manifest.
				if (capturedHar is null && materialized.HarFile is not null)
				{
					capturedHar = materialized.HarFile;
					Log($"spider har: {capturedHar.FullName}");
				}

				capturedPages.Add(materialized);

				if (isCheckpointPage)
				{
					// The marker is written before the status check, so a failing checkpoint still
					// leaves checkpoint.json with its status before the exception ends the crawl.
					await WriteCheckpointMarkerAsync(
						request.Project.CloneOutRoot,
						materialized.Url,
						materialized.StatusCode,
						cancellationToken).ConfigureAwait(false);
					EnsureSuccessfulCheckpoint(materialized);
					checkpointCompleted = true;
					Log($"spider checkpoint satisfied: {materialized.Url.AbsoluteUri}");
				}

				renderedPages.Add(await MaterializePageAsync(
					request.Project.CloneOutRoot,
					materialized,
					cancellationToken).ConfigureAwait(false));
				Log($"spider rendered pages: {renderedPages.Count}/{maxPages} queue={queue.Count}");
				_progress?.Report(new CloneProgress(
					CloneStage.Spider,
					renderedPages.Count,
					maxPages,
					$"Crawled {renderedPages.Count} page{(renderedPages.Count == 1 ? string.Empty : "s")}"));

				var queuedFromPage = 0;
				// Links come from the page as crawled, while the referrer recorded for them is the
				// page's stored URL.
				foreach (var link in crawled.Links)
				{
					if (!ShouldQueuePageLink(SpiderUri.Normalize(link), request.Options))
					{
						continue;
					}
					var normalizedLink = SpiderUri.Normalize(link);
					// EnqueuePriority reports whether the link was actually added, so the count
					// covers only newly queued links.
					if (scope.IsInScope(normalizedLink)
						&& queue.EnqueuePriority(normalizedLink, materialized.Url))
					{
						queuedFromPage++;
					}
				}

				if (queuedFromPage > 0)
				{
					Log($"spider queued links: +{queuedFromPage} queue={queue.Count}");
				}
			}

			// When the loop ended before reaching the checkpoint, it is crawled directly here,
			// with no scope check, no HAR and no maxPages limit, so the rendered count can end at
			// maxPages + 1.
			if (checkpointUrl is not null && !checkpointCompleted)
			{
				Log($"spider checkpoint start: {checkpointUrl.AbsoluteUri}");
				var checkpointPage = await _pageCrawler.CrawlAsync(
					CreatePageCrawlRequest(request, checkpointUrl, null, false, SpiderCrawlPurpose.Checkpoint),
					cancellationToken).ConfigureAwait(false);
				capturedPages.Add(checkpointPage);
				await WriteCheckpointMarkerAsync(
					request.Project.CloneOutRoot,
					checkpointPage.Url,
					checkpointPage.StatusCode,
					cancellationToken).ConfigureAwait(false);
				EnsureSuccessfulCheckpoint(checkpointPage);
				renderedPages.Add(await MaterializePageAsync(
					request.Project.CloneOutRoot,
					checkpointPage,
					cancellationToken).ConfigureAwait(false));
				Log($"spider checkpoint done: {checkpointPage.StatusCode} {checkpointPage.Url.AbsoluteUri}");
			}

			// One timestamp is shared by the manifest, its crawl entry and all capture artifacts.
			var updatedAt = DateTimeOffset.UtcNow;
			var manifestFile = new FileInfo(Path.Combine(request.Project.CloneOutRoot.FullName, "site.v2.json"));
			var manifest = new CrawlManifest(
				request.StartUrl,
				updatedAt,
				renderedPages,
				AlternateBaseUrls(request.StartUrl),
				capturedHar,
				manifestFile,
				[new CrawlEntry(request.StartUrl, updatedAt, renderedPages.Select(page => page.Url).ToArray())]);

			// Capture artifacts are written before the crawl manifest, so an error while writing
			// them leaves no new manifest.
			await WriteCaptureArtifactsAsync(
				request.Project.CloneOutRoot,
				request.StartUrl,
				updatedAt,
				capturedPages,
				cancellationToken).ConfigureAwait(false);
			await Core.Serialization.ManifestJson.WriteCrawlManifestAsync(manifest, cancellationToken).ConfigureAwait(false);
			Log($"spider complete: pages={renderedPages.Count} captured={capturedPages.Count}");
			// The final report sets total equal to done so progress reads as complete.
			_progress?.Report(new CloneProgress(
				CloneStage.Spider,
				renderedPages.Count,
				renderedPages.Count,
				$"Crawl complete: {renderedPages.Count} page{(renderedPages.Count == 1 ? string.Empty : "s")}"));
			return manifest;
		}
		finally
		{
			await CompletePageCrawlerSessionAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Crawlers that do not implement ISiteCrawlSessionLifecycle need no completion call.
	/// </summary>
	private async Task CompletePageCrawlerSessionAsync()
	{
		if (_pageCrawler is ISiteCrawlSessionLifecycle lifecycle)
		{
			await lifecycle.CompleteSiteCrawlAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Returns null when no AuthorizedUrl is set; otherwise crawls the normalized URL without HAR
	/// or screenshot and throws on any status outside 200–299.
	/// </summary>
	private async Task<CrawledPage?> VerifyAuthorizationAsync(
		SpiderRequest request,
		CancellationToken cancellationToken)
	{
		var authorizedUrl = request.Options.AuthorizedUrl;
		if (authorizedUrl is null)
		{
			return null;
		}

		Log($"spider authorization check: {authorizedUrl.AbsoluteUri}");
		var authorized = await _pageCrawler.CrawlAsync(
			new PageCrawlRequest(
				SpiderUri.Normalize(authorizedUrl),
				false,
				request.Options,
				request.Options.CookiesPath,
				authorizedUrl,
				SpiderCrawlPurpose.Authorization,
				request.Project.HarRoot,
				null,
				CaptureBodyRoot(request.Project.CloneOutRoot),
				CaptureBodyRelativeRoot: "http-bodies",
				Referrer: null),
			cancellationToken).ConfigureAwait(false);
		if (authorized.StatusCode is < 200 or > 299)
		{
			throw new InvalidOperationException(
				$"Authorization check failed for {authorized.Url} with status {authorized.StatusCode}.");
		}
		Log($"spider authorization ok: {authorized.StatusCode} {authorized.Url.AbsoluteUri}");
		return authorized;
	}

	private void Log(string message)
	{
		_log?.Invoke(message);
	}

	private static bool SameUrlWithoutFragment(Uri left, Uri right)
	{
		static string Canonical(Uri value)
		{
			var builder = new UriBuilder(value)
			{
				Fragment = string.Empty,
				Host = value.Host.ToLowerInvariant(),
				Scheme = value.Scheme.ToLowerInvariant(),
			};
			return builder.Uri.AbsoluteUri;
		}

		return string.Equals(Canonical(left), Canonical(right), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// A link is queued only if it is not a downloadable resource, passes the crawl URL policy and
	/// is not a known action URL; checks run in that order.
	/// </summary>
	private static bool ShouldQueuePageLink(Uri url, CrawlerOptions options)
	{
		if (LinkedResourcePolicy.IsDownloadableLinkedResource(url))
		{
			return false;
		}

		if (!CrawlUrlPolicy.IsCrawlable(url, options))
		{
			return false;
		}
		if (IsKnownActionUrl(url))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Treats URLs carrying share, like_comment, replytocom or _wpnonce parameters as actions
	/// rather than pages; a URL without a query is never one.
	/// </summary>
	private static bool IsKnownActionUrl(Uri url)
	{
		if (string.IsNullOrWhiteSpace(url.Query))
		{
			return false;
		}
		return HasQueryParameter(url, "share")
			|| HasQueryParameter(url, "like_comment")
			|| HasQueryParameter(url, "replytocom")
			|| HasQueryParameter(url, "_wpnonce");
	}

	/// <summary>
	/// Matches parameter names only, case-insensitively and on the raw query text: "?share" and
	/// "?Share=1" match "share", "?reshare=1" does not, and percent-encoded names are compared
	/// without decoding.
	/// </summary>
	private static bool HasQueryParameter(Uri url, string name)
	{
		foreach (var pair in url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var separator = pair.IndexOf('=');
			var key = separator < 0 ? pair : pair[..separator];
			if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}
		return false;
	}

	private static void EnsureSuccessfulCheckpoint(CrawledPage page)
	{
		// Same 200–299 rule as the authorization check.
		if (page.StatusCode is < 200 or > 299)
		{
			throw new InvalidOperationException(
				$"Checkpoint failed for {page.Url} with status {page.StatusCode}.");
		}
	}

	/// <summary>
	/// Stores the page HTML as UTF-8 at the path CrawlPagePaths gives for the page URL, converting
	/// '/' to the platform separator, and returns the RenderedPage that points at that relative
	/// path.
	/// </summary>
	private static async Task<RenderedPage> MaterializePageAsync(
		DirectoryInfo cloneOutRoot,
		CrawledPage page,
		CancellationToken cancellationToken)
	{
		var relativePath = CrawlPagePaths.RenderedPathFor(page.Url);
		var file = Path.Combine(
			cloneOutRoot.FullName,
			relativePath.Replace('/', Path.DirectorySeparatorChar));
		var directory = Path.GetDirectoryName(file);
		if (!string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}

		await File.WriteAllTextAsync(file, page.Html, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
		return new RenderedPage(
			page.Url,
			page.StatusCode,
			relativePath,
			page.Assets,
			page.Screenshots,
			page.AliasUrls);
	}

	/// <summary>
	/// Every page request carries the authorized URL and the cookies path so the crawler can reuse
	/// the signed-in state.
	/// </summary>
	private static PageCrawlRequest CreatePageCrawlRequest(
		SpiderRequest request,
		Uri url,
		Uri? referrer,
		bool captureHar,
		SpiderCrawlPurpose purpose)
	{
		return new PageCrawlRequest(
			url,
			captureHar,
			request.Options,
			request.Options.CookiesPath,
			request.Options.AuthorizedUrl,
			purpose,
			request.Project.HarRoot,
			CreateScreenshotRequest(request, url),
			CaptureBodyRoot(request.Project.CloneOutRoot),
			CaptureBodyRelativeRoot: "http-bodies",
			Referrer: referrer);
	}

	/// <summary>
	/// Full-page screenshots are kept only when SimulateUserBrowsing is on; otherwise the same
	/// request is copied with FullPage set to false.
	/// </summary>
	private static PageScreenshotRequest? CreateScreenshotRequest(SpiderRequest request, Uri url)
	{
		var screenshot = CrawlPagePaths.CreateScreenshotRequest(request.Project.CloneOutRoot, url);
		return request.Options.SimulateUserBrowsing
			? screenshot
			: screenshot with { FullPage = false };
	}

	private static DirectoryInfo CaptureBodyRoot(DirectoryInfo cloneOutRoot)
		=> new(Path.Combine(cloneOutRoot.FullName, "http-bodies"));

	private static async Task WriteCaptureArtifactsAsync(
		DirectoryInfo cloneOutRoot,
		Uri baseUrl,
		DateTimeOffset capturedAt,
		IReadOnlyList<CrawledPage> pages,
		CancellationToken cancellationToken)
	{
		var bodyRoot = CaptureBodyRoot(cloneOutRoot);
		// Exchanges keep page order, then the order each page reported them, before renumbering.
		var exchanges = NormalizeExchangeIds(pages.SelectMany(page => page.HttpExchanges ?? [])
			.ToArray());
		var traffic = new Core.Models.TrafficCaptureManifest(
			baseUrl,
			capturedAt,
			exchanges,
			bodyRoot,
			new FileInfo(Path.Combine(cloneOutRoot.FullName, "traffic-capture.v1.json")));
		var routes = BuildRouteEvidence(exchanges);
		var browserState = MergeBrowserState(
			capturedAt,
			pages.Select(page => page.BrowserState).Where(state => state is not null));
		await Core.Serialization.ManifestJson.WriteTrafficCaptureManifestAsync(traffic, cancellationToken).ConfigureAwait(false);
		await WriteJsonAsync(new FileInfo(Path.Combine(cloneOutRoot.FullName, "route-evidence.v1.json")), routes, cancellationToken).ConfigureAwait(false);
		await WriteJsonAsync(new FileInfo(Path.Combine(cloneOutRoot.FullName, "browser-state-inventory.v1.json")), browserState, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Replaces any crawler-assigned Id with a run-wide sequence: the third exchange becomes
	/// ex-000003; past 999999 the number simply grows longer.
	/// </summary>
	private static IReadOnlyList<Core.Models.CapturedHttpExchange> NormalizeExchangeIds(
		IReadOnlyList<Core.Models.CapturedHttpExchange> exchanges)
	{
		return exchanges.Select((exchange, index) => exchange with
		{
			Id = $"ex-{index + 1:000000}",
		}).ToArray();
	}

	/// <summary>
	/// Only exchanges that have a response become routes. Numbering counts only those, so route
	/// numbers can drift from exchange numbers: if ex-000001 has no response, ex-000002 becomes
	/// route-000001. ExchangeId keeps the link between them.
	/// </summary>
	private static IReadOnlyList<Core.Models.ReplayRouteRule> BuildRouteEvidence(
		IReadOnlyList<Core.Models.CapturedHttpExchange> exchanges)
	{
		// Methods are uppercased so "get" and "GET" give the same rule method; the URL is taken
		// verbatim from the request.
		return exchanges.Where(exchange => exchange.Response is not null).Select((exchange, index) => new Core.Models.ReplayRouteRule(
			$"route-{index + 1:000000}",
			Core.Models.ReplayMatchKind.Exact,
			exchange.Request.Method.ToUpperInvariant(),
			exchange.Request.Url.ToString(),
			ExchangeId: exchange.Id)).ToArray();
	}

	/// <summary>
	/// Cookie origins are unioned. Storage origins are merged by origin text, ignoring case, and
	/// each counter keeps its largest value, e.g. local storage counts of 3 then 5 give 5. The
	/// latest Origin value seen is the one stored. Both lists are sorted so repeated runs write
	/// files in the same order.
	/// </summary>
	private static Core.Models.BrowserStateInventory MergeBrowserState(
		DateTimeOffset capturedAt,
		IEnumerable<Core.Models.BrowserStateInventory> states)
	{
		var cookieOrigins = new HashSet<Uri>();
		var origins = new Dictionary<string, Core.Models.BrowserStorageOrigin>(StringComparer.OrdinalIgnoreCase);
		foreach (var state in states)
		{
			foreach (var origin in state.CookieOrigins)
			{
				cookieOrigins.Add(origin);
			}
			foreach (var origin in state.StorageOrigins)
			{
				var key = origin.Origin.ToString();
				origins.TryGetValue(key, out var previous);
				origins[key] = new Core.Models.BrowserStorageOrigin(
					origin.Origin,
					Math.Max(previous?.LocalStorageEntries ?? 0, origin.LocalStorageEntries),
					Math.Max(previous?.SessionStorageEntries ?? 0, origin.SessionStorageEntries),
					Math.Max(previous?.IndexedDbDatabases ?? 0, origin.IndexedDbDatabases),
					Math.Max(previous?.CacheStorageEntries ?? 0, origin.CacheStorageEntries));
			}
		}
		return new Core.Models.BrowserStateInventory(
			capturedAt,
			cookieOrigins.OrderBy(origin => origin.ToString(), StringComparer.OrdinalIgnoreCase).ToArray(),
			origins.Values.OrderBy(origin => origin.Origin.ToString(), StringComparer.OrdinalIgnoreCase).ToArray());
	}

	private static async Task WriteJsonAsync<TValue>(
		FileInfo targetFile,
		TValue value,
		CancellationToken cancellationToken)
	{
		// FileInfo.Create truncates an existing file, so each run replaces these JSON files rather
		// than appending.
		if (targetFile.Directory is not null)
		{
			targetFile.Directory.Create();
		}
		await using var stream = targetFile.Create();
		await JsonSerializer.SerializeAsync(stream, value, Core.Serialization.ManifestJson.Options, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Uses its own indented options rather than ManifestJson.Options, and each call replaces
	/// checkpoint.json.
	/// </summary>
	private static async Task WriteCheckpointMarkerAsync(
		DirectoryInfo cloneOutRoot,
		Uri url,
		int statusCode,
		CancellationToken cancellationToken)
	{
		var markerFile = Path.Combine(cloneOutRoot.FullName, "checkpoint.json");
		var marker = new { Url = url.ToString(), StatusCode = statusCode };
		var json = JsonSerializer.Serialize(marker, JsonOptions());
		await File.WriteAllTextAsync(markerFile, json, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
	}

	private static IReadOnlyList<Uri> AlternateBaseUrls(Uri startUrl)
	{
		if (startUrl.Scheme is not ("http" or "https"))
		{
			return [];
		}

		var builder = new UriBuilder(startUrl)
		{
			Scheme = startUrl.Scheme == "https" ? "http" : "https"
		};
		if (startUrl.IsDefaultPort)
		{
			builder.Port = -1;
		}

		return [builder.Uri];
	}

	/// <summary>
	/// A new options instance is built on each call.
	/// </summary>
	private static JsonSerializerOptions JsonOptions()
		=> new() { WriteIndented = true };
}
