/*
 * Crawls one page at a time in headless Chromium through Playwright and returns its HTML, links,
 * assets, screenshots, HTTP exchanges and a browser storage inventory. CrawlAsync holds a one-slot
 * gate for the whole crawl, so the lazily created browser session, the set of applied cookie keys
 * and the disposed flag are touched by one caller at a time. Each crawl attaches request and
 * response handlers that feed a fresh traffic collector and, when enabled, a network asset
 * collector. It then navigates, waits for load, optional scrolling, network idle and a stable DOM,
 * and only then reads the page. The session is kept across crawls when the options ask for reuse
 * and is otherwise torn down after each crawl; CompleteSiteCrawlAsync and DisposeAsync also tear
 * it down. Optional evidence such as screenshots, storage state and response bodies falls back to
 * empty or null results when its capture fails or times out.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Playwright;
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.BrowserCookies;
using SoldaLix.Tools.WebsiteCloner.Core.Assets;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

/// <summary>
/// One instance keeps one browser session between calls and serializes its crawls through a gate,
/// so it serves crawls one after another rather than in parallel.
/// </summary>
public sealed class PlaywrightPageCrawler : ISpiderPageCrawler, ISiteCrawlSessionLifecycle, IAsyncDisposable
{
    // This is a settlement window, not an extra per-page sleep. Fast pages still continue
    // immediately once quieting is detected.
    private static readonly TimeSpan DynamicRenderSettleLimit = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Upper bound for the DOM fingerprint polling that follows the network-idle wait; both settle
    /// limits are further capped by the request's navigation timeout.
    /// </summary>
    private static readonly TimeSpan DynamicDomSettleLimit = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Polling period between DOM fingerprint probes; with three matching samples required, an
    /// unchanging page ends the wait after about 450 ms.
    /// </summary>
    private static readonly TimeSpan DynamicDomSettleSampleInterval = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Number of consecutive probes that must equal the previous signature before the DOM counts as
    /// settled; any change resets the count to zero.
    /// </summary>
    private const int DynamicDomSettleStableSamples = 3;
    /// <summary>
    /// Fixed extra wait that applies only when the page shows security-checkpoint markers.
    /// </summary>
    private static readonly TimeSpan SecurityCheckpointTrafficGrace = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Bounds a screenshot so a stuck capture yields no screenshot instead of blocking the crawl.
    /// </summary>
    private static readonly TimeSpan ScreenshotCaptureTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Bounds each of the storage-state read and the in-page storage probe while building the
    /// browser state inventory.
    /// </summary>
    private static readonly TimeSpan BrowserStateCaptureTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Bounds each round of waiting for pending response captures before the exchanges are
    /// returned.
    /// </summary>
    private static readonly TimeSpan TrafficExchangeDrainTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Bounds each of the context close and the browser close, so the two close calls together
    /// delay teardown by about 20 seconds at most before the driver is disposed.
    /// </summary>
    private static readonly TimeSpan BrowserSessionDisposeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Source of cookies added to the context when no storage-state file is given; never null after
    /// construction.
    /// </summary>
    private readonly IBrowserCookieProvider _browserCookieProvider;
    /// <summary>
    /// One-slot gate shared by CrawlAsync, CompleteSiteCrawlAsync and DisposeAsync, each of which
    /// reads or replaces _session.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    /// <summary>
    /// Cache keys whose provider cookies were already requested for the current session; compared
    /// ignoring case and cleared whenever the session is disposed.
    /// </summary>
    private readonly HashSet<string> _appliedBrowserCookieKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Browser, context and page shared by successive crawls; null before the first crawl and after
    /// each teardown.
    /// </summary>
    private BrowserSession? _session;
    /// <summary>
    /// Set once by DisposeAsync under the gate; CrawlAsync checks it under the same gate and throws
    /// ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Delegates with no provider, which the other constructor replaces with
    /// EmptyBrowserCookieProvider.Instance.
    /// </summary>
    public PlaywrightPageCrawler()
        : this(null)
    {
    }

    public PlaywrightPageCrawler(IBrowserCookieProvider? browserCookieProvider)
    {
        _browserCookieProvider = browserCookieProvider ?? EmptyBrowserCookieProvider.Instance;
    }

    /// <summary>
    /// Crawls a single URL and returns what the browser rendered; throws on a null request or
    /// cancellation, and wraps Playwright failures in InvalidOperationException.
    /// </summary>
    public async Task<CrawledPage> CrawlAsync(PageCrawlRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Acquired before the try, so a cancelled wait never reaches the finally that releases the
        // gate; a release without a matching wait would let two crawls share the session.
        await _sessionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked inside the gate because DisposeAsync sets the flag while holding the same
            // gate.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Creates the browser on the first call or after a teardown and reuses it otherwise,
            // so context options such as viewport, HAR path and TLS handling come from the request
            // that created the session.
            var session = await GetOrCreateSessionAsync(request).ConfigureAwait(false);
            var context = session.Context;
            var page = session.Page;
            // Runs before navigation so the first document request already carries the provider's
            // cookies.
            await ApplyBrowserCookiesAsync(context, request, cancellationToken).ConfigureAwait(false);
            // Network assets are only collected when enabled; otherwise the merge below receives
            // an empty list.
            var networkAssets = request.Options.CaptureNetworkAssets
                ? new NetworkAssetCollector()
                : null;
            // A fresh traffic collector per crawl, so exchanges from one page never mix with the
            // next even when the page object is reused.
            var traffic = new HttpTrafficCaptureCollector(request.CaptureBodyRoot, request.CaptureBodyRelativeRoot);
            // Tracks whether the handlers are still subscribed so the finally block removes them
            // only if the normal path did not.
            var handlersAttached = true;
            EventHandler<IRequest> requestHandler = (_, capturedRequest) => traffic.CaptureRequest(capturedRequest);
            EventHandler<IResponse> responseHandler = (_, capturedResponse) =>
            {
                networkAssets?.Capture(capturedResponse);
                traffic.CaptureResponse(capturedResponse);
            };
            // Handlers attach before navigation so the main document request and every subresource
            // are recorded.
            page.Request += requestHandler;
            page.Response += responseHandler;
            try
            {
                // Resizes a reused page to this request's screenshot size; a session created for
                // this request already has that size from its context options.
                await ApplyViewportAsync(page, request).ConfigureAwait(false);
                // Navigation waits for the configured lifecycle event; an empty or unrecognized
                // setting maps to DOMContentLoaded.
                var response = await page.GotoAsync(request.Url.ToString(), new PageGotoOptions
                {
                    Referer = request.Referrer?.ToString(),
                    Timeout = TimeoutMilliseconds(request),
                    WaitUntil = ToWaitUntilState(request.Options.PlaywrightLoadState)
                }).ConfigureAwait(false);
                // The Playwright calls here take no token, so cancellation is checked between
                // steps.
                cancellationToken.ThrowIfCancellationRequested();
                // Confirms the same configured load state on the current document before any later
                // waits.
                await page.WaitForLoadStateAsync(ToLoadState(request.Options.PlaywrightLoadState), new PageWaitForLoadStateOptions
                {
                    Timeout = TimeoutMilliseconds(request)
                }).ConfigureAwait(false);
                await ApplyBrowsingSignalsAsync(page, request, cancellationToken).ConfigureAwait(false);
                // JavaScript challenge pages—including Vercel Security Checkpoint—replace the
                // initial document only after navigation/load completes. Settle that lifecycle then
                // capture the actual page below; valid screenshots and DOM links must not race/refetch.
                await WaitForDynamicRenderSettleAsync(page, request, cancellationToken).ConfigureAwait(false);
                // Adds a fixed grace only when checkpoint markers are visible; other pages
                // continue at once.
                await WaitForSecurityCheckpointTrafficAsync(page, cancellationToken).ConfigureAwait(false);
                // Read after all waits so the HTML reflects the settled DOM rather than the first
                // response.
                var html = await page.ContentAsync().ConfigureAwait(false);
                // Prefers the page's current URL, then the response URL, then the requested URL;
                // all three are normalized.
                var resolvedUrl = ResolvePageUrl(page.Url, response?.Url, request.Url);
                // Links and DOM assets resolve against the final URL so relative references follow
                // any redirect.
                var links = await ExtractLinksAsync(page, resolvedUrl).ConfigureAwait(false);
                var domAssets = await ExtractAssetsAsync(page, resolvedUrl).ConfigureAwait(false);
                // DOM assets come first, so their order and URLs win; network assets only add new
                // URLs or fill a missing content type.
                var assets = MergeAssetReferences(domAssets, networkAssets?.Assets ?? Array.Empty<AssetReference>());
                var screenshots = await CaptureScreenshotsAsync(page, request).ConfigureAwait(false);
                var browserState = await CaptureBrowserStateInventoryAsync(context, page, resolvedUrl).ConfigureAwait(false);
                // Handlers are removed before draining so no new responses add pending captures
                // while the collector is being awaited.
                page.Request -= requestHandler;
                page.Response -= responseHandler;
                handlersAttached = false;
                var exchanges = await traffic.GetExchangesAsync().ConfigureAwait(false);

                // A null response from GotoAsync is reported as status 200. The HAR file belongs
                // to the session, so with a reused session the same file is returned for every
                // page crawled in it.
                return new CrawledPage(
                    resolvedUrl,
                    response?.Status ?? 200,
                    html,
                    links,
                    assets,
                    request.CaptureHar ? session.HarFile : null,
                    screenshots,
                    exchanges,
                    browserState,
                    AliasUrlsFor(request.Url, resolvedUrl));
            }
            finally
            {
                if (handlersAttached)
                {
                    page.Request -= requestHandler;
                    page.Response -= responseHandler;
                }

                // Without session reuse the browser is torn down after every crawl, whether it
                // succeeded or threw, and the next crawl launches a new one.
                if (!request.Options.ReuseBrowserSession)
                {
                    await DisposeSessionAsync().ConfigureAwait(false);
                }
            }
        }
        catch (PlaywrightException ex)
        {
            // Only PlaywrightException is wrapped; cancellation and other exceptions pass through
            // unchanged.
            throw new InvalidOperationException(
                $"Playwright failed to crawl {request.Url}. Ensure Playwright browsers are installed and available. " +
                $"Release builds expect a bundled ms-playwright browser folder next to the executable. {ex.Message}",
                ex);
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Idempotent: the unlocked check is a fast path, and the second check under the gate stops a
    /// concurrent second call from disposing twice.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Waits for any crawl in progress to finish before tearing down the session it is using.
        await _sessionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            await DisposeSessionAsync().ConfigureAwait(false);
        }
        finally
        {
            // The gate stays usable: callers still waiting on it wake one after another, each finds
            // the crawler disposed and releases the gate to the next.
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Ends the session at the end of a site crawl while leaving the crawler usable; a later
    /// CrawlAsync launches a new browser.
    /// </summary>
    public async Task CompleteSiteCrawlAsync()
    {
        await _sessionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await DisposeSessionAsync().ConfigureAwait(false);
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Called only under the gate. On creation it makes the HAR folder, ensures the browser files,
    /// starts the driver, launches headless Chromium, and opens one context and one page.
    /// </summary>
    private async Task<BrowserSession> GetOrCreateSessionAsync(PageCrawlRequest request)
    {
        if (_session is not null)
        {
            return _session;
        }

        // The HAR path is fixed when the context is created, so it is named from the request that
        // starts the session.
        var harFile = BuildHarFile(request);
        if (harFile?.Directory is not null)
        {
            harFile.Directory.Create();
        }

        PlaywrightBrowserLocator.EnsureBundledBrowsers();
        // Started before the try; if launch, context or page creation throws, the catch below
        // disposes it.
        var playwright = await Microsoft.Playwright.Playwright.CreateAsync().ConfigureAwait(false);
        IBrowser? browser = null;
        try
        {
            browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = true
            }).ConfigureAwait(false);
            var context = await browser.NewContextAsync(BuildContextOptions(request, harFile)).ConfigureAwait(false);
            var page = await context.NewPageAsync().ConfigureAwait(false);
            // Stored only after every step succeeded, so a partial launch never leaves a
            // half-built session in the field.
            _session = new BrowserSession(playwright, browser, context, page, harFile);
            return _session;
        }
        catch
        {
            // No session holds what was started, so the browser and the driver are released here.
            try
            {
                if (browser is not null)
                {
                    await browser.DisposeAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                playwright.Dispose();
            }

            // Rethrows the original failure; CrawlAsync wraps a PlaywrightException in
            // InvalidOperationException.
            throw;
        }
    }

    /// <summary>
    /// Does nothing when no session exists, so it can run after each crawl and again at completion
    /// or disposal without effect.
    /// </summary>
    private async Task DisposeSessionAsync()
    {
        if (_session is null)
        {
            return;
        }

        // Cleared first, so a close that throws, as after a browser crash, still leaves the next
        // crawl to start a fresh session; that session's context gets the provider's cookies again.
        var session = _session;
        _session = null;
        _appliedBrowserCookieKeys.Clear();
        await session.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds context options from the request: the insecure-TLS switch, a viewport from the
    /// screenshot size, HAR recording, and a storage-state file when one exists.
    /// </summary>
    private static BrowserNewContextOptions BuildContextOptions(PageCrawlRequest request, FileInfo? harFile)
    {
        var options = new BrowserNewContextOptions
        {
            IgnoreHTTPSErrors = request.Options.AllowInsecureTls
        };
        // Without a screenshot request the viewport stays at Playwright's default.
        if (request.Screenshot is not null)
        {
            options.ViewportSize = new ViewportSize
            {
                Width = request.Screenshot.Width,
                Height = request.Screenshot.Height
            };
        }
        if (harFile is not null)
        {
            options.RecordHarPath = harFile.FullName;
        }
        // An existing cookies file is loaded as the context's storage state; a path to a missing
        // file is ignored.
        if (request.CookiesPath is FileInfo { Exists: true } cookiesFile)
        {
            options.StorageStatePath = cookiesFile.FullName;
        }

        return options;
    }

    /// <summary>
    /// Adds provider cookies for the request URL at most once per cache key within a session.
    /// </summary>
    private async Task ApplyBrowserCookiesAsync(IBrowserContext context, PageCrawlRequest request, CancellationToken cancellationToken)
    {
        // When a storage-state file seeded the context, provider cookies are never added, so the
        // two sources are not mixed.
        if (request.CookiesPath is FileInfo { Exists: true })
        {
            return;
        }

        // The key is the scheme, host and path without query, so provider cookies are fetched once
        // per page path for the life of the session's context. The set is cleared when the session
        // is disposed.
        var cacheKey = BrowserCookieCacheKey(request.Url);
        // The key is recorded before the provider is asked, so a provider that throws or returns
        // nothing is not asked again for that path in this session.
        if (!_appliedBrowserCookieKeys.Add(cacheKey))
        {
            return;
        }

        var cookies = ToPlaywrightCookies(await _browserCookieProvider.GetCookiesAsync(request.Url, cancellationToken).ConfigureAwait(false));
        if (cookies.Count == 0)
        {
            return;
        }

        await context.AddCookiesAsync(cookies).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts provider cookies, dropping any with a blank name or host; a blank path becomes "/",
    /// an expiry becomes Unix seconds as a float, and a missing expiry is left unset.
    /// </summary>
    internal static IReadOnlyList<Cookie> ToPlaywrightCookies(IReadOnlyList<BrowserCookie> cookies)
    {
        ArgumentNullException.ThrowIfNull(cookies);
        return cookies
            .Where(cookie => !string.IsNullOrWhiteSpace(cookie.Name) && !string.IsNullOrWhiteSpace(cookie.Host))
            .Select(cookie => new Cookie
            {
                Name = cookie.Name,
                Value = cookie.Value,
                Domain = cookie.Host,
                Path = string.IsNullOrWhiteSpace(cookie.Path) ? "/" : cookie.Path,
                Expires = cookie.ExpiresUtc is { } expiresUtc ? (float)expiresUtc.ToUnixTimeSeconds() : null,
                HttpOnly = cookie.HttpOnly,
                Secure = cookie.Secure,
                SameSite = ToPlaywrightSameSite(cookie.SameSite)
            })
            .ToArray();
    }

    /// <summary>
    /// Scheme and host are lowercased, the path kept, and query, fragment and port dropped, so two
    /// ports of one host share a key; the set compares keys ignoring case, so paths differing only
    /// in case also share one.
    /// </summary>
    private static string BrowserCookieCacheKey(Uri url)
    {
        return url.Scheme.ToLowerInvariant() + "://" + url.Host.ToLowerInvariant() + url.AbsolutePath;
    }

    /// <summary>
    /// Maps strict, lax and none in any case and with surrounding spaces; anything else, including
    /// null, leaves SameSite unset.
    /// </summary>
    private static SameSiteAttribute? ToPlaywrightSameSite(string? sameSite)
    {
        return sameSite?.Trim().ToLowerInvariant() switch
        {
            "strict" => SameSiteAttribute.Strict,
            "lax" => SameSiteAttribute.Lax,
            "none" => SameSiteAttribute.None,
            _ => null
        };
    }

    /// <summary>
    /// Returns zero or one screenshot; Playwright writes the PNG file, which is then read back to
    /// hash its bytes.
    /// </summary>
    private static async Task<IReadOnlyList<PageScreenshot>> CaptureScreenshotsAsync(IPage page, PageCrawlRequest request)
    {
        var screenshot = request.Screenshot;
        if (screenshot is null)
        {
            return Array.Empty<PageScreenshot>();
        }

        if (screenshot.TargetFile.Directory is not null)
        {
            screenshot.TargetFile.Directory.Create();
        }

        // A capture that runs past 30 seconds returns null here and yields no screenshot; its
        // later failure is observed rather than raised.
        var captured = await WithTimeoutOrDefaultAsync(page.ScreenshotAsync(new PageScreenshotOptions
        {
            Path = screenshot.TargetFile.FullName,
            FullPage = screenshot.FullPage,
            Type = ScreenshotType.Png
        }), ScreenshotCaptureTimeout).ConfigureAwait(false);
        if (captured is null)
        {
            return Array.Empty<PageScreenshot>();
        }
        // The hash is computed from the file on disk, not from the bytes ScreenshotAsync returned.
        var bytes = await File.ReadAllBytesAsync(screenshot.TargetFile.FullName).ConfigureAwait(false);
        var hash = HashHex(bytes);
        return new[]
        {
            new PageScreenshot(
                screenshot.ViewportName,
                screenshot.Width,
                screenshot.Height,
                screenshot.FullPage,
                screenshot.RelativePath,
                hash)
        };
    }

    /// <summary>
    /// Negative navigation timeouts clamp to 0, which Playwright treats as no timeout; the settle
    /// helpers treat 0 as a reason to skip their waits.
    /// </summary>
    private static float TimeoutMilliseconds(PageCrawlRequest request)
    {
        return (float)Math.Max(0, request.Options.NavigationTimeout.TotalMilliseconds);
    }

    private static async Task ApplyViewportAsync(IPage page, PageCrawlRequest request)
    {
        var screenshot = request.Screenshot;
        if (screenshot is null)
        {
            return;
        }

        await page.SetViewportSizeAsync(screenshot.Width, screenshot.Height).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs only with SimulateUserBrowsing. Scroll example: viewport 800, scroll height 4000 gives
    /// target min(3200, 1200) = 1200, step max(240, 600) = 600, so two steps to 600 and 1200 with
    /// 80 ms pauses, then back to the top; pages no taller than the viewport are not scrolled.
    /// </summary>
    private static async Task ApplyBrowsingSignalsAsync(IPage page, PageCrawlRequest request, CancellationToken cancellationToken)
    {
        if (!request.Options.SimulateUserBrowsing)
        {
            return;
        }

        // A zero or negative delay skips the wait; a positive one can be cut short by the token.
        if (request.Options.PlaywrightPageDelay > TimeSpan.Zero)
        {
            await Task.Delay(request.Options.PlaywrightPageDelay, cancellationToken).ConfigureAwait(false);
        }

        // A couple of scroll steps gives lazy-loaded resources and IntersectionObserver-based
        // components a chance to request their real assets without navigating to unrelated pages.
        await page.EvaluateAsync("""
async () => {
    const root = document.scrollingElement || document.documentElement;
    if (!root) return;

    const viewportHeight = window.innerHeight || 0;
    const scrollHeight = root.scrollHeight || 0;
    if (viewportHeight <= 0 || scrollHeight <= viewportHeight) return;

    const target = Math.min(scrollHeight - viewportHeight, viewportHeight * 1.5);
    const stepSize = Math.max(240, viewportHeight * 0.75);
    const steps = Math.max(1, Math.ceil(target / stepSize));
    for (let index = 1; index <= steps; index += 1) {
        window.scrollTo(0, Math.round((target / steps) * index));
        await new Promise((resolve) => setTimeout(resolve, 80));
    }

    window.scrollTo(0, 0);
}
""").ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for network idle up to 8 seconds or the smaller navigation timeout, then for a stable
    /// DOM up to 2 seconds; a zero navigation timeout skips both.
    /// </summary>
    private static async Task WaitForDynamicRenderSettleAsync(IPage page, PageCrawlRequest request, CancellationToken cancellationToken)
    {
        var loadStateTimeout = DynamicRenderSettleTimeoutMilliseconds(request);
        if (loadStateTimeout <= 0)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // WaitAsync lets the token abandon the Playwright wait, which itself takes no token.
            await page.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions
            {
                Timeout = loadStateTimeout
            }).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException)
        {
            // Busy pages may keep long-lived requests open; the bounded DOM fingerprint wait still
            // gives insertion/hydration a chance to settle without turning the timeout into a crash.
        }

        await WaitForDomContentSettleAsync(page, DynamicDomSettleTimeoutMilliseconds(request), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: a 30 s navigation timeout gives 8000 ms, a 5 s timeout gives 5000 ms, and a zero or
    /// negative one gives 0, which skips the wait.
    /// </summary>
    internal static float DynamicRenderSettleTimeoutMilliseconds(PageCrawlRequest request)
    {
        var configuredTimeout = TimeoutMilliseconds(request);
        if (configuredTimeout <= 0)
        {
            return 0;
        }
        return Math.Min(configuredTimeout, (float)DynamicRenderSettleLimit.TotalMilliseconds);
    }

    /// <summary>
    /// Same rule with the 2-second cap: a 30 s timeout gives 2000 ms and a 1.5 s timeout gives 1500
    /// ms.
    /// </summary>
    internal static float DynamicDomSettleTimeoutMilliseconds(PageCrawlRequest request)
    {
        var configuredTimeout = TimeoutMilliseconds(request);
        if (configuredTimeout <= 0)
        {
            return 0;
        }
        return Math.Min(configuredTimeout, (float)DynamicDomSettleLimit.TotalMilliseconds);
    }

    /// <summary>
    /// Polls a DOM fingerprint until it matches three times in a row or the deadline passes; a
    /// probe that fails after the first also ends the wait without error.
    /// </summary>
    private static async Task WaitForDomContentSettleAsync(IPage page, float timeoutMilliseconds, CancellationToken cancellationToken)
    {
        if (timeoutMilliseconds <= 0)
        {
            return;
        }

        // Wall-clock deadline, so each iteration recomputes how much time is left.
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMilliseconds);
        // A failing first probe, as when a challenge page replaces its document, also ends the wait.
        string previousSignature;
        try
        {
            previousSignature = await CaptureDomContentSignatureAsync(page).ConfigureAwait(false);
        }
        catch (PlaywrightException)
        {
            return;
        }

        var stableSamples = 0;
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            // The last sleep is shortened to the time remaining so the loop never overshoots the
            // deadline by a full interval.
            await Task.Delay(remaining < DynamicDomSettleSampleInterval ? remaining : DynamicDomSettleSampleInterval, cancellationToken).ConfigureAwait(false);
            string currentSignature;
            try
            {
                currentSignature = await CaptureDomContentSignatureAsync(page).ConfigureAwait(false);
            }
            catch (PlaywrightException)
            {
                // A failing later probe leaves the loop and the crawl continues with the DOM as it
                // is.
                break;
            }
            // Example: probes A, B, B, B, B at 150 ms spacing; the change to B resets the count,
            // and the three following matches return about 600 ms after the first probe.
            if (string.Equals(currentSignature, previousSignature, StringComparison.Ordinal))
            {
                stableSamples++;
                if (stableSamples >= DynamicDomSettleStableSamples)
                {
                    return;
                }
                continue;
            }

            previousSignature = currentSignature;
            stableSamples = 0;
        }
    }

    // Some bot challenges perform their real page redirect from a Web Worker. Playwright can report
    // the root document as loaded before that redirect issues its security-checkpoint XHR. These
    // built-in signals are conservative: normal pages deliberately avoid the fixed grace delay.
    private static async Task WaitForSecurityCheckpointTrafficAsync(IPage page, CancellationToken cancellationToken)
    {
        // Reads the title, visible body text and script sources in one evaluation; if that fails,
        // no grace is applied.
        string[] checkpointSignals;
        try
        {
            checkpointSignals = await page.EvaluateAsync<string[]>("""
() => [
    document.title || '',
    document.body && document.body.innerText ? document.body.innerText : '',
    Array.from(document.scripts || [])
        .map((script) => script.getAttribute('src') || script.src || '')
        .join('\n')
]
""").ConfigureAwait(false);
        }
        catch (PlaywrightException)
        {
            return;
        }

        // ElementAtOrDefault passes null for any entry a shorter array lacks.
        if (!ContainsVercelSecurityCheckpointSignal(
            checkpointSignals.ElementAtOrDefault(0),
            checkpointSignals.ElementAtOrDefault(1),
            checkpointSignals.ElementAtOrDefault(2)))
        {
            return;
        }

        // The grace is a fixed delay that the token can cut short.
        await Task.Delay(SecurityCheckpointTrafficGrace, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when the title or body text contains the checkpoint phrase, or the script sources
    /// contain the checkpoint asset path; every match ignores case.
    /// </summary>
    internal static bool ContainsVercelSecurityCheckpointSignal(string? title, string? bodyText, string? scriptSources)
    {
        return ContainsVercelSecurityCheckpointText(title)
            || ContainsVercelSecurityCheckpointText(bodyText)
            || ContainsVercelSecurityCheckpointAsset(scriptSources);
    }

    private static bool ContainsVercelSecurityCheckpointText(string? value)
    {
        return value?.Contains("Vercel Security Checkpoint", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool ContainsVercelSecurityCheckpointAsset(string? value)
    {
        return value?.Contains("/.well-known/vercel/security/", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// The signature is HTML length, visible text length and element count joined by bars, for
    /// instance 52310|4120|690; equal strings mean none of the three measures changed.
    /// </summary>
    private static Task<string> CaptureDomContentSignatureAsync(IPage page)
    {
        return page.EvaluateAsync<string>("""
() => {
    const root = document.documentElement;
    const body = document.body;
    const elementCount = document.querySelectorAll("*").length;
    const textLength = body && body.innerText ? body.innerText.length : 0;
    const htmlLength = root && root.outerHTML ? root.outerHTML.length : 0;
    return `${htmlLength}|${textLength}|${elementCount}`;
}
""");
    }

    /// <summary>
    /// Returns null when HAR capture is off. Otherwise names the file from a UTC timestamp to the
    /// millisecond, the lowercased purpose and the first 12 hex digits of the URL's SHA-256, under
    /// HarRoot or a temp folder.
    /// </summary>
    private static FileInfo? BuildHarFile(PageCrawlRequest request)
    {
        if (!request.CaptureHar)
        {
            return null;
        }

        var root = request.HarRoot ?? new DirectoryInfo(Path.Combine(Path.GetTempPath(), "website-cloner", "har"));
        var prefix = request.Purpose.ToString().ToLowerInvariant();
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(request.Url.ToString()))).Substring(0, 12).ToLowerInvariant();
        var fileName = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{prefix}-{hash}.har";
        return new FileInfo(Path.Combine(root.FullName, fileName));
    }

    /// <summary>
    /// Accepts load and networkidle in any case; any other value falls back to DOMContentLoaded.
    /// </summary>
    private static WaitUntilState ToWaitUntilState(string value)
    {
        return NormalizeLoadState(value) switch
        {
            "load" => WaitUntilState.Load,
            "networkidle" => WaitUntilState.NetworkIdle,
            _ => WaitUntilState.DOMContentLoaded
        };
    }

    /// <summary>
    /// Same mapping as the navigation wait, so both waits always target the same state.
    /// </summary>
    private static LoadState ToLoadState(string value)
    {
        return NormalizeLoadState(value) switch
        {
            "load" => LoadState.Load,
            "networkidle" => LoadState.NetworkIdle,
            _ => LoadState.DOMContentLoaded
        };
    }

    private static string NormalizeLoadState(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "domcontentloaded" : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Tries each candidate in turn; a blank or non-absolute value is skipped in favor of the next,
    /// and the chosen one is normalized.
    /// </summary>
    private static Uri ResolvePageUrl(string? pageUrl, string? responseUrl, Uri fallback)
    {
        if (!string.IsNullOrWhiteSpace(pageUrl) && Uri.TryCreate(pageUrl, UriKind.Absolute, out var page))
        {
            return SpiderUri.Normalize(page);
        }

        if (!string.IsNullOrWhiteSpace(responseUrl) && Uri.TryCreate(responseUrl, UriKind.Absolute, out var response))
        {
            return SpiderUri.Normalize(response);
        }

        return SpiderUri.Normalize(fallback);
    }

    /// <summary>
    /// Returns the normalized requested URL as an alias only when it differs from the resolved URL
    /// beyond scheme and host case and fragment, as after a redirect.
    /// </summary>
    private static IReadOnlyList<Uri> AliasUrlsFor(Uri requestedUrl, Uri resolvedUrl)
    {
        var normalizedRequest = SpiderUri.Normalize(requestedUrl);
        if (SameUrlWithoutFragment(normalizedRequest, resolvedUrl))
        {
            return Array.Empty<Uri>();
        }

        return new[] { normalizedRequest };
    }

    /// <summary>
    /// Drops the fragment and lowercases scheme and host, then compares whole strings ignoring
    /// case, so paths and queries that differ only in case also count as equal.
    /// </summary>
    private static bool SameUrlWithoutFragment(Uri left, Uri right)
    {
        static string Canonical(Uri value) => new UriBuilder(value)
        {
            Scheme = value.Scheme.ToLowerInvariant(),
            Host = value.Host.ToLowerInvariant(),
            Fragment = string.Empty
        }.Uri.AbsoluteUri;

        return string.Equals(Canonical(left), Canonical(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads href attributes of anchors and image-map areas as written, then resolves them in .NET
    /// against baseUrl.
    /// </summary>
    private static async Task<IReadOnlyList<Uri>> ExtractLinksAsync(IPage page, Uri baseUrl)
    {
        var values = await page.EvaluateAsync<string[]>("""
() => Array.from(document.querySelectorAll('a[href], area[href]'))
    .map((node) => node.getAttribute('href') || '')
    .filter((value) => value.length > 0)
""").ConfigureAwait(false);

        return ResolveDistinctUris(values, baseUrl);
    }

    /// <summary>
    /// Gathers src of media, script and frame elements, href of link elements with a text/css hint
    /// for stylesheets, anchor hrefs flagged as links, and each URL inside srcset attributes.
    /// </summary>
    private static async Task<IReadOnlyList<AssetReference>> ExtractAssetsAsync(IPage page, Uri baseUrl)
    {
        // The srcset splitter breaks on a comma only when the next token looks like a URL;
        // example: "a.jpg 1x, b.jpg 2x" splits because "b.jpg" contains a dot, giving a.jpg and
        // b.jpg after the descriptors are dropped.
        var candidates = await page.EvaluateAsync<AssetCandidate[]>("""
() => {
    const values = [];
    const push = (url, contentType, anchorLink) => {
        if (url) values.push({ url, contentType, anchorLink: !!anchorLink });
    };

    document.querySelectorAll('img[src], script[src], iframe[src], source[src], video[src], audio[src], track[src], embed[src]').forEach((node) => {
        push(node.getAttribute('src'), null, false);
    });
    document.querySelectorAll('link[href]').forEach((node) => {
        const rel = (node.getAttribute('rel') || '').toLowerCase();
        const type = node.getAttribute('type') || (rel.includes('stylesheet') ? 'text/css' : null);
        push(node.getAttribute('href'), type, false);
    });
    document.querySelectorAll('a[href], area[href]').forEach((node) => {
        push(node.getAttribute('href'), null, true);
    });
    const splitSrcset = (value) => {
        const candidates = [];
        let start = 0;
        const isBoundary = (index) => {
            let next = index + 1;
            while (next < value.length && /\s/.test(value[next])) next++;
            if (next >= value.length) return false;
            const token = value.slice(next).split(/\s+/, 1)[0];
            return /^(?:https?:)?\/\//i.test(token)
                || token.startsWith('/')
                || token.startsWith('./')
                || token.startsWith('../')
                || /[.]/.test(token);
        };
        for (let index = 0; index < value.length; index++) {
            if (value[index] === ',' && isBoundary(index)) {
                candidates.push(value.slice(start, index).trim());
                start = index + 1;
            }
        }
        candidates.push(value.slice(start).trim());
        return candidates.filter((candidate) => candidate.length > 0);
    };
    document.querySelectorAll('[srcset]').forEach((node) => {
        splitSrcset(node.getAttribute('srcset') || '').forEach((part) => {
            push(part.trim().split(/\s+/)[0], null, false);
        });
    });
    return values;
}
""").ConfigureAwait(false);

        var assets = new List<AssetReference>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each candidate is resolved against the page URL and normalized; anchors stay only when
        // LinkedResourcePolicy treats them as downloadable, and repeats are dropped by canonical
        // key.
        foreach (var candidate in candidates)
        {
            if (!TryResolveUri(candidate.Url, baseUrl, out var resolved)) continue;
            var normalized = SpiderUri.Normalize(resolved);
            if (candidate.AnchorLink && !LinkedResourcePolicy.IsDownloadableLinkedResource(normalized)) continue;
            if (!seen.Add(SpiderUri.CanonicalKey(normalized))) continue;
            // A type supplied by the element wins; otherwise LinkedResourcePolicy derives a hint
            // from the URL.
            assets.Add(new AssetReference(
                normalized,
                candidate.ContentType ?? LinkedResourcePolicy.ContentTypeHint(normalized),
                null,
                null));
        }
        return assets;
    }

    /// <summary>
    /// Rejects navigations, non-HTTP(S) URLs, documents and HTML bodies, and responses with neither
    /// a content type nor a resource type; the out value is assigned on every path. Example:
    /// "text/css; charset=utf-8" is stored as text/css.
    /// </summary>
    public static bool TryCreateNetworkAsset(
        Uri url,
        string? contentType,
        string? resourceType,
        bool isNavigationRequest,
        out AssetReference asset)
    {
        asset = new AssetReference(SpiderUri.Normalize(url), NormalizeContentType(contentType));

        if (isNavigationRequest)
        {
            return false;
        }

        if (!IsSupportedNetworkScheme(url))
        {
            return false;
        }

        // Either signal marking HTML is enough to reject, so an HTML body fetched by script is not
        // taken as an asset.
        if (IsDocumentResourceType(resourceType) || IsHtmlContentType(contentType))
        {
            return false;
        }

        var normalizedContentType = NormalizeContentType(contentType);
        var normalizedResourceType = NormalizeResourceType(resourceType);
        if (normalizedContentType is null && normalizedResourceType is null)
        {
            return false;
        }

        asset = new AssetReference(SpiderUri.Normalize(url), normalizedContentType);
        return true;
    }

    /// <summary>
    /// Keeps first-seen order and dedupes by canonical key; a later duplicate only fills a null
    /// content type. Example: DOM entry x with no type, then network entry x with image/png, gives
    /// one entry x typed image/png.
    /// </summary>
    public static IReadOnlyList<AssetReference> MergeAssetReferences(
        IEnumerable<AssetReference> domAssets,
        IEnumerable<AssetReference> networkAssets)
    {
        var merged = new List<AssetReference>();
        var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in domAssets.Concat(networkAssets))
        {
            var key = SpiderUri.CanonicalKey(asset.Url);
            if (!indexes.TryGetValue(key, out var index))
            {
                indexes[key] = merged.Count;
                merged.Add(asset);
                continue;
            }

            var current = merged[index];
            if (current.ContentType is null && asset.ContentType is not null)
            {
                merged[index] = current with { ContentType = asset.ContentType };
            }
        }

        return merged;
    }

    /// <summary>
    /// Unresolvable values and links that LinkedResourcePolicy treats as downloadable are dropped
    /// here, so such files appear only among the assets that ExtractAssetsAsync keeps.
    /// </summary>
    private static IReadOnlyList<Uri> ResolveDistinctUris(IEnumerable<string?> values, Uri baseUrl)
    {
        var resolved = new List<Uri>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            if (!TryResolveUri(value, baseUrl, out var uri))
            {
                continue;
            }

            var normalized = SpiderUri.Normalize(uri);
            if (LinkedResourcePolicy.IsDownloadableLinkedResource(normalized))
            {
                continue;
            }
            if (seen.Add(SpiderUri.CanonicalKey(normalized)))
            {
                resolved.Add(normalized);
            }
        }

        return resolved;
    }

    /// <summary>
    /// Rejects blank values, fragment-only links and javascript:, mailto:, tel: and data: values;
    /// other values resolve against baseUrl, and absolute values of any other scheme keep it.
    /// </summary>
    private static bool TryResolveUri(string? value, Uri baseUrl, out Uri resolved)
    {
        resolved = baseUrl;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.StartsWith("#", StringComparison.Ordinal) ||
            trimmed.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Uri.TryCreate(baseUrl, trimmed, out resolved!);
    }

    private static bool IsSupportedNetworkScheme(Uri url)
    {
        return string.Equals(url.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDocumentResourceType(string? resourceType)
    {
        return string.Equals(NormalizeResourceType(resourceType), "document", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHtmlContentType(string? contentType)
    {
        return string.Equals(NormalizeContentType(contentType), "text/html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops parameters after the first semicolon, trims and lowercases; a blank result gives null.
    /// Example: " Text/HTML; charset=utf-8" gives text/html.
    /// </summary>
    private static string? NormalizeContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return null;
        }

        var separatorIndex = contentType.IndexOf(';');
        var normalized = (separatorIndex >= 0 ? contentType[..separatorIndex] : contentType).Trim();
        return normalized.Length == 0 ? null : normalized.ToLowerInvariant();
    }

    private static string? NormalizeResourceType(string? resourceType)
    {
        return string.IsNullOrWhiteSpace(resourceType) ? null : resourceType.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Builds an inventory in three independent steps, cookies, Playwright storage state and an
    /// in-page probe, each of which can fail without affecting the others.
    /// </summary>
    private static async Task<BrowserStateInventory> CaptureBrowserStateInventoryAsync(IBrowserContext context, IPage page, Uri resolvedUrl)
    {
        var capturedAt = DateTimeOffset.UtcNow;
        // A set, so many cookies for one origin appear once.
        var cookieOrigins = new HashSet<Uri>();
        try
        {
            var cookies = await context.CookiesAsync().ConfigureAwait(false);
            foreach (var cookie in cookies)
            {
                // Cookies with a blank domain are attributed to the page's own origin.
                if (TryCreateCookieOrigin(cookie.Domain, cookie.Secure, resolvedUrl, out var cookieOrigin))
                {
                    cookieOrigins.Add(cookieOrigin);
                }
            }
        }
        catch (PlaywrightException)
        {
            // Cookie inventory is supplemental evidence; keep the crawl successful if the context cannot enumerate it.
        }

        var storageOrigins = new Dictionary<string, BrowserStorageOrigin>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // IndexedDB is requested so database counts appear in the storage state.
            var stateJson = await WithTimeoutOrDefaultAsync(context.StorageStateAsync(new BrowserContextStorageStateOptions
            {
                IndexedDB = true
            }), BrowserStateCaptureTimeout).ConfigureAwait(false);
            if (stateJson is null)
            {
                // A timeout becomes a PlaywrightException so it lands in the catch below with
                // storage origins still empty.
                throw new PlaywrightException("Timed out while capturing browser storage state.");
            }
            // Web defaults match camel-case property names ignoring case.
            var snapshot = JsonSerializer.Deserialize<StorageStateSnapshot>(stateJson, JsonOptions());
            foreach (var origin in snapshot?.Origins ?? Array.Empty<StorageOriginSnapshot>())
            {
                if (!Uri.TryCreate(origin.Origin, UriKind.Absolute, out var uri))
                {
                    continue;
                }

                var normalizedOrigin = NormalizeOrigin(uri);
                // Session storage and cache counts are absent from the storage state and start at
                // 0; a later entry with the same normalized origin replaces an earlier one.
                storageOrigins[normalizedOrigin.ToString()] = new BrowserStorageOrigin(
                    normalizedOrigin,
                    LocalStorageEntries: origin.LocalStorage?.Count ?? 0,
                    SessionStorageEntries: 0,
                    IndexedDbDatabases: origin.IndexedDB?.Count ?? 0,
                    CacheStorageEntries: 0);
            }
        }
        catch (Exception ex) when (ex is JsonException or PlaywrightException)
        {
            // Browser state inventory must not break the HTML crawl; unavailable state is reported as an empty inventory.
        }

        try
        {
            // The probe sees only the current page's origin and supplies session storage and cache
            // counts the storage state lacks.
            var storageProbe = await WithTimeoutOrDefaultAsync(page.EvaluateAsync<StorageProbe>("""
async () => {
    const cacheKeys = self.caches ? await caches.keys().catch(() => []) : [];
    const dbs = indexedDB.databases ? await indexedDB.databases().catch(() => []) : [];
    return {
        origin: window.location.origin,
        localStorageEntries: window.localStorage ? window.localStorage.length : 0,
        sessionStorageEntries: window.sessionStorage ? window.sessionStorage.length : 0,
        indexedDbDatabases: dbs.length,
        cacheStorageEntries: cacheKeys.length
    };
}
"""), BrowserStateCaptureTimeout).ConfigureAwait(false);
            if (storageProbe is not null &&
                Uri.TryCreate(storageProbe.Origin, UriKind.Absolute, out var probeOrigin))
            {
                var normalizedOrigin = NormalizeOrigin(probeOrigin);
                var key = normalizedOrigin.ToString();
                // Each count takes the larger of the two sources. Example: the storage state
                // reports 3 local entries and the probe 5, so the origin records 5.
                storageOrigins.TryGetValue(key, out var existing);
                storageOrigins[key] = new BrowserStorageOrigin(
                    normalizedOrigin,
                    LocalStorageEntries: Math.Max(existing?.LocalStorageEntries ?? 0, storageProbe.LocalStorageEntries),
                    SessionStorageEntries: Math.Max(existing?.SessionStorageEntries ?? 0, storageProbe.SessionStorageEntries),
                    IndexedDbDatabases: Math.Max(existing?.IndexedDbDatabases ?? 0, storageProbe.IndexedDbDatabases),
                    CacheStorageEntries: Math.Max(existing?.CacheStorageEntries ?? 0, storageProbe.CacheStorageEntries));
            }
        }
        catch (PlaywrightException)
        {
            // Inspection inventory is diagnostic only; crawling remains successful if storage APIs are unavailable.
        }

        // Both lists are sorted by URL text ignoring case, so output order does not depend on set
        // or dictionary enumeration.
        return new BrowserStateInventory(
            capturedAt,
            cookieOrigins.OrderBy(origin => origin.ToString(), StringComparer.OrdinalIgnoreCase).ToArray(),
            storageOrigins.Values.OrderBy(origin => origin.Origin.ToString(), StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Returns the task's result, or default when the timeout elapses first; the task keeps running
    /// and its later fault is observed. A fault before the timeout is rethrown.
    /// </summary>
    private static async Task<T?> WithTimeoutOrDefaultAsync<T>(Task<T> task, TimeSpan timeout)
    {
        var timeoutTask = Task.Delay(timeout);
        if (await Task.WhenAny(task, timeoutTask).ConfigureAwait(false) != task)
        {
            ObserveFault(task);
            return default;
        }

        return await task.ConfigureAwait(false);
    }

    /// <summary>
    /// Non-generic form that returns whether the task finished in time; a fault before the timeout
    /// is rethrown.
    /// </summary>
    private static async Task<bool> WithTimeoutAsync(Task task, TimeSpan timeout)
    {
        var timeoutTask = Task.Delay(timeout);
        if (await Task.WhenAny(task, timeoutTask).ConfigureAwait(false) != task)
        {
            ObserveFault(task);
            return false;
        }

        await task.ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Reads Exception in a continuation that runs only on fault, which marks the exception
    /// observed so it is not reported as an unobserved task exception.
    /// </summary>
    private static void ObserveFault<T>(Task<T> task)
    {
        _ = task.ContinueWith(
            static completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static void ObserveFault(Task task)
    {
        _ = task.ContinueWith(
            static completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static bool TryCreateCookieOrigin(string? domain, bool secure, Uri fallback, out Uri origin)
    {
        origin = NormalizeOrigin(fallback);
        if (string.IsNullOrWhiteSpace(domain))
        {
            return true;
        }

        var host = domain.Trim().TrimStart('.');
        if (string.IsNullOrWhiteSpace(host))
        {
            return true;
        }

        var scheme = secure ? Uri.UriSchemeHttps : fallback.Scheme;
        if (!Uri.TryCreate($"{scheme}://{host}/", UriKind.Absolute, out var cookieOrigin))
        {
            return false;
        }

        origin = NormalizeOrigin(cookieOrigin);
        return true;
    }

    /// <summary>
    /// Reduces a URL to scheme, host and port with path "/" and no query or fragment; a default
    /// port is left out of the text.
    /// </summary>
    private static Uri NormalizeOrigin(Uri uri)
    {
        var builder = new UriBuilder(uri)
        {
            Path = "/",
            Query = string.Empty,
            Fragment = string.Empty
        };
        if (uri.IsDefaultPort)
        {
            builder.Port = -1;
        }
        return builder.Uri;
    }

    /// <summary>
    /// Creates a new options instance on each call.
    /// </summary>
    private static JsonSerializerOptions JsonOptions()
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    /// <summary>
    /// Lowercase hex SHA-256, 64 characters; used for screenshot hashes and body file names.
    /// </summary>
    private static string HashHex(byte[] bytes)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Holds the driver, browser, context and page of one session; disposal closes the context,
    /// then the browser, then disposes the driver.
    /// </summary>
    private sealed class BrowserSession : IAsyncDisposable
    {
        private readonly IPlaywright _playwright;
        private readonly IBrowser _browser;

        public BrowserSession(
            IPlaywright playwright,
            IBrowser browser,
            IBrowserContext context,
            IPage page,
            FileInfo? harFile)
        {
            _playwright = playwright;
            _browser = browser;
            Context = context;
            Page = page;
            HarFile = harFile;
        }

        public IBrowserContext Context { get; }
        public IPage Page { get; }
        /// <summary>
        /// Set only when the session was created with HAR capture on.
        /// </summary>
        public FileInfo? HarFile { get; }

        public async ValueTask DisposeAsync()
        {
            // Playwright's CloseAsync waits for the browser command to acknowledge. Treat close as
            // bounded cleanup; the finally still closes the automation process.
            try
            {
                await WithTimeoutAsync(Context.CloseAsync(), BrowserSessionDisposeTimeout).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    await WithTimeoutAsync(_browser.CloseAsync(), BrowserSessionDisposeTimeout).ConfigureAwait(false);
                }
                finally
                {
                    _playwright.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Records one exchange per request in first-seen order and fills responses in later; event
    /// handlers and async response captures may run concurrently, so every list is guarded by one
    /// lock.
    /// </summary>
    private sealed class HttpTrafficCaptureCollector
    {
        /// <summary>
        /// Bodies over 10 MiB (10,485,760 bytes) are hashed and sized but not written to disk.
        /// </summary>
        private const int MaxBodyBytesToPersist = 10 * 1024 * 1024;
        private static readonly TimeSpan ResponseBodyCaptureTimeout = TimeSpan.FromSeconds(10);
        private readonly DirectoryInfo? _bodyRoot;
        /// <summary>
        /// Prefix used in stored body paths: outer slashes trimmed, backslashes turned into
        /// slashes, and http-bodies when blank.
        /// </summary>
        private readonly string _bodyRelativeRoot;
        /// <summary>
        /// Ordinal for exchange ids, incremented under the lock so ids are unique within one crawl.
        /// </summary>
        private int _nextOrdinal;
        private readonly object _gate = new();
        /// <summary>
        /// Maps each request object to its row index, so a response finds the row created for its
        /// request.
        /// </summary>
        private readonly Dictionary<IRequest, int> _indexByRequest = new();
        private readonly List<CapturedHttpExchange> _exchanges = new();
        /// <summary>
        /// Response captures still running; GetExchangesAsync drains them before reading rows.
        /// </summary>
        private readonly List<Task> _pendingResponses = new();

        public HttpTrafficCaptureCollector(DirectoryInfo? bodyRoot, string? bodyRelativeRoot)
        {
            _bodyRoot = bodyRoot;
            _bodyRelativeRoot = string.IsNullOrWhiteSpace(bodyRelativeRoot) ? "http-bodies" : bodyRelativeRoot.Trim().Trim('/', '\\').Replace('\\', '/');
        }

        /// <summary>
        /// Adds a row only for HTTP and HTTPS requests; other schemes are skipped.
        /// </summary>
        public void CaptureRequest(IRequest request)
        {
            if (!IsSupportedNetworkRequest(request))
            {
                return;
            }

            lock (_gate)
            {
                EnsureRequestLocked(request);
            }
        }

        /// <summary>
        /// Starts the response capture without awaiting it and records the task so the final read
        /// can wait for it.
        /// </summary>
        public void CaptureResponse(IResponse response)
        {
            if (!IsSupportedNetworkRequest(response.Request))
            {
                return;
            }

            var pendingResponse = CaptureResponseAsync(response);
            lock (_gate)
            {
                _pendingResponses.Add(pendingResponse);
            }
        }

        /// <summary>
        /// Drains pending captures in rounds, since new ones can be added while a round runs; stops
        /// when none remain or a round exceeds 15 seconds, then returns a snapshot of the rows.
        /// </summary>
        public async Task<IReadOnlyList<CapturedHttpExchange>> GetExchangesAsync()
        {
            while (true)
            {
                Task[] pendingResponses;
                lock (_gate)
                {
                    pendingResponses = _pendingResponses.ToArray();
                    _pendingResponses.Clear();
                }

                if (pendingResponses.Length == 0)
                {
                    break;
                }

                var drainTask = Task.WhenAll(pendingResponses);
                // On timeout the unfinished captures keep running, and rows they have not yet
                // updated are returned without a response.
                if (await Task.WhenAny(drainTask, Task.Delay(TrafficExchangeDrainTimeout)).ConfigureAwait(false) != drainTask)
                {
                    ObserveFault(drainTask);
                    break;
                }

                // A capture fault other than PlaywrightException propagates from here to the
                // caller.
                await drainTask.ConfigureAwait(false);
            }

            lock (_gate)
            {
                return _exchanges.ToArray();
            }
        }

        /// <summary>
        /// Builds the response record in stages; if a Playwright call fails midway the last
        /// completed stage is kept, or null when none finished.
        /// </summary>
        private async Task CaptureResponseAsync(IResponse response)
        {
            CapturedHttpResponse? capturedResponse = null;
            try
            {
                response.Headers.TryGetValue("content-type", out var contentType);
                var headers = NormalizeHeaders(response.Headers);
                capturedResponse = new CapturedHttpResponse(response.Status, headers)
                {
                    ContentType = NormalizeContentType(contentType)
                };
                capturedResponse = capturedResponse with { Body = await TryCaptureResponseBodyAsync(response).ConfigureAwait(false) };
                capturedResponse = capturedResponse with { FromCache = false };
            }
            catch (PlaywrightException)
            {
                // Missing body is allowed for failed/cached requests. Keep the request row and any partial response.
            }

            // Creates the row if the request event was not seen, then replaces its response.
            lock (_gate)
            {
                var index = EnsureRequestLocked(response.Request);
                var exchange = _exchanges[index];
                _exchanges[index] = exchange with { Response = capturedResponse };
            }
        }

        /// <summary>
        /// Must be called while holding _gate. Returns the existing index, or appends a row stamped
        /// with the current UTC time; example: the third new request gets id ex-local-000003.
        /// </summary>
        private int EnsureRequestLocked(IRequest request)
        {
            if (_indexByRequest.TryGetValue(request, out var existing))
            {
                return existing;
            }

            var capturedRequest = CaptureRequestModel(request);
            var index = _exchanges.Count;
            _indexByRequest[request] = index;
            _exchanges.Add(new CapturedHttpExchange($"ex-local-{++_nextOrdinal:000000}", DateTimeOffset.UtcNow, capturedRequest, Response: null));
            return index;
        }

        /// <summary>
        /// Kind, body, navigation flag and mutation flag are taken from the request when its row is
        /// first created.
        /// </summary>
        private CapturedHttpRequest CaptureRequestModel(IRequest request)
        {
            var headers = NormalizeHeaders(request.Headers);
            return new CapturedHttpRequest(
                request.Method,
                new Uri(request.Url),
                headers)
            {
                Kind = ToHttpExchangeKind(request),
                Body = TryCaptureRequestBody(request),
                IsNavigation = request.IsNavigationRequest,
                IsMutation = IsMutationMethod(request.Method)
            };
        }

        /// <summary>
        /// Only a non-empty post body is captured; requests without one yield null.
        /// </summary>
        private CapturedHttpBody? TryCaptureRequestBody(IRequest request)
        {
            var bytes = request.PostDataBuffer;
            if (bytes is not null && bytes.Length > 0)
            {
                return CaptureBody(bytes);
            }

            return null;
        }

        /// <summary>
        /// Waits up to 10 seconds for the body; a timeout, an empty body or a Playwright failure
        /// gives null.
        /// </summary>
        private async Task<CapturedHttpBody?> TryCaptureResponseBodyAsync(IResponse response)
        {
            try
            {
                var bodyTask = response.BodyAsync();
                if (await Task.WhenAny(bodyTask, Task.Delay(ResponseBodyCaptureTimeout)).ConfigureAwait(false) != bodyTask)
                {
                    return null;
                }
                var bytes = await bodyTask.ConfigureAwait(false);
                return bytes.Length == 0 ? null : CaptureBody(bytes);
            }
            catch (PlaywrightException)
            {
                return null;
            }
        }

        /// <summary>
        /// Content-addressed storage: the SHA-256 hex names the file, so identical bodies share one
        /// file, and the returned path is relative with forward slashes.
        /// </summary>
        private CapturedHttpBody CaptureBody(byte[] body)
        {
            var sha256Hex = HashHex(body);
            string? bodyPath = null;
            if (_bodyRoot is not null && body.Length <= MaxBodyBytesToPersist)
            {
                _bodyRoot.Create();
                var bodyFile = new FileInfo(Path.Combine(_bodyRoot.FullName, $"{sha256Hex}.bin"));
                WriteBodyIfMissing(bodyFile, body);
                bodyPath = $"{_bodyRelativeRoot}/{sha256Hex}.bin";
            }

            return new CapturedHttpBody(sha256Hex, body.LongLength, bodyPath);
        }

        /// <summary>
        /// CreateNew fails when the file exists; that IOException is swallowed only when the file
        /// is actually present, so other IO errors propagate.
        /// </summary>
        private static void WriteBodyIfMissing(FileInfo file, byte[] body)
        {
            try
            {
                using var stream = new FileStream(file.FullName, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                stream.Write(body, 0, body.Length);
            }
            catch (IOException) when (File.Exists(file.FullName))
            {
                // Content-addressed file already exists.
            }
        }

        private static bool IsSupportedNetworkRequest(IRequest request)
        {
            return Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) && IsSupportedNetworkScheme(uri);
        }

        /// <summary>
        /// Any method other than GET, HEAD, OPTIONS and TRACE counts as a mutation, compared
        /// ignoring case.
        /// </summary>
        private static bool IsMutationMethod(string method)
        {
            return !string.Equals(method, HttpMethod.Get.Method, StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(method, HttpMethod.Head.Method, StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(method, HttpMethod.Options.Method, StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(method, HttpMethod.Trace.Method, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// xhr and fetch become GraphQl when the URL or body suggests it, a blank type gives
        /// Unknown, and unlisted types give Other.
        /// </summary>
        private static HttpExchangeKind ToHttpExchangeKind(IRequest request)
        {
            var resourceType = NormalizeResourceType(request.ResourceType);
            return resourceType switch
            {
                "document" => HttpExchangeKind.Document,
                "xhr" when LooksLikeGraphQl(request) => HttpExchangeKind.GraphQl,
                "xhr" => HttpExchangeKind.Xhr,
                "fetch" when LooksLikeGraphQl(request) => HttpExchangeKind.GraphQl,
                "fetch" => HttpExchangeKind.Fetch,
                "websocket" => HttpExchangeKind.WebSocket,
                "eventsource" => HttpExchangeKind.EventStream,
                "beacon" => HttpExchangeKind.Beacon,
                null => HttpExchangeKind.Unknown,
                _ => HttpExchangeKind.Other
            };
        }

        /// <summary>
        /// Matches "/graphql" anywhere in the URL, or a quoted "query" key in the post body,
        /// ignoring case.
        /// </summary>
        private static bool LooksLikeGraphQl(IRequest request)
        {
            if (request.Url.Contains("/graphql", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return request.PostData?.Contains("\"query\"", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Drops blank header names and stores trimmed, lowercased keys in a dictionary that
        /// compares keys ignoring case.
        /// </summary>
        private static IReadOnlyDictionary<string, string> NormalizeHeaders(IReadOnlyDictionary<string, string> headers)
        {
            return headers
                .Where(static header => !string.IsNullOrWhiteSpace(header.Key))
                .OrderBy(static header => header.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    static header => header.Key.Trim().ToLowerInvariant(),
                    static header => header.Value,
                    StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Keeps responses accepted by TryCreateNetworkAsset in arrival order with duplicates included;
    /// MergeAssetReferences removes repeats later.
    /// </summary>
    private sealed class NetworkAssetCollector
    {
        private readonly object _gate = new();
        private readonly List<AssetReference> _assets = new();

        /// <summary>
        /// Returns a copy made under the lock, so callers never see the list change during
        /// enumeration.
        /// </summary>
        public IReadOnlyList<AssetReference> Assets
        {
            get
            {
                lock (_gate)
                {
                    return _assets.ToArray();
                }
            }
        }

        public void Capture(IResponse response)
        {
            // Responses whose URL is not absolute are ignored.
            if (!Uri.TryCreate(response.Url, UriKind.Absolute, out var url))
            {
                return;
            }

            response.Headers.TryGetValue("content-type", out var contentType);
            if (!PlaywrightPageCrawler.TryCreateNetworkAsset(
                url,
                contentType,
                response.Request.ResourceType,
                response.Request.IsNavigationRequest,
                out var asset))
            {
                return;
            }

            lock (_gate)
            {
                _assets.Add(asset);
            }
        }
    }

    /// <summary>
    /// Shape of the objects returned by the asset script; the url, contentType and anchorLink
    /// fields map onto these properties.
    /// </summary>
    private sealed class AssetCandidate
    {
        public string? Url { get; set; }
        public string? ContentType { get; set; }
        public bool AnchorLink { get; set; }
    }

    /// <summary>
    /// Reads only the origins of the storage-state JSON, their localStorage entries and their
    /// IndexedDB databases.
    /// </summary>
    private sealed class StorageStateSnapshot
    {
        public IReadOnlyList<StorageOriginSnapshot>? Origins { get; set; }
    }

    private sealed class StorageOriginSnapshot
    {
        public string? Origin { get; set; }
        public IReadOnlyList<StorageEntrySnapshot>? LocalStorage { get; set; }
        // Playwright emits the W3C IndexedDB spelling (`indexedDB`).
        [System.Text.Json.Serialization.JsonPropertyName("indexedDB")]
        public IReadOnlyList<JsonElement>? IndexedDB { get; set; }
    }

    private sealed class StorageEntrySnapshot
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }

    /// <summary>
    /// Result of the in-page storage probe; counts the script omits stay 0.
    /// </summary>
    private sealed class StorageProbe
    {
        public string? Origin { get; set; }
        public int LocalStorageEntries { get; set; }
        public int SessionStorageEntries { get; set; }
        public int IndexedDbDatabases { get; set; }
        public int CacheStorageEntries { get; set; }
    }
}
