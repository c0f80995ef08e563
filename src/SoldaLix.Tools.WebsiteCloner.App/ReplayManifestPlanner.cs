/*
 * Turns a crawl manifest and a traffic capture manifest into a replay manifest and writes it under
 * the project's replay folder. BuildAsync reads both inputs. Unless replay is disabled, it derives
 * one route rule per captured exchange that has a response, then adds manifest-level checks and
 * assembles the manifest with a cookie-origin inventory. A single diagnostics list is created in
 * BuildAsync and appended to in order by BuildRoutes and AddManifestDiagnostics. Routes are
 * processed in capture-time order and deduplicated by method, match kind, pattern and body hash,
 * so the earliest capture of a route wins.
 */
using System.Security.Cryptography;
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Serialization;

namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed partial class ReplayManifestPlanner : IReplayManifestPlanner
{
    /// <summary>
    /// Versioned file name, placed under the replay subfolder by GetReplayManifestFile.
    /// </summary>
    private const string ReplayManifestFileName = "replay-manifest.v1.json";
    private readonly IWebsiteCloneClock _clock;

    /// <summary>
    /// When no clock is passed the system clock is used; passing one fixes the generatedAt stamp
    /// written into the manifest.
    /// </summary>
    public ReplayManifestPlanner(IWebsiteCloneClock? clock = null)
    {
        _clock = clock ?? new SystemWebsiteCloneClock();
    }

    public async Task<ReplayManifest> BuildAsync(ReplayBuildRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var crawlManifest = await ManifestJson.ReadCrawlManifestAsync(request.CrawlManifestFile, cancellationToken).ConfigureAwait(false);
        var trafficManifest = await ManifestJson.ReadTrafficCaptureManifestAsync(request.TrafficCaptureManifestFile, cancellationToken).ConfigureAwait(false);
        // Converted to UTC so the stamp does not depend on the machine's local time zone.
        var generatedAt = _clock.Now.ToUniversalTime();
        var diagnostics = new List<CloneDiagnostic>();
        // When replay is disabled BuildRoutes is never called, so no per-exchange warnings are
        // produced.
        IReadOnlyList<ReplayRouteRule> routes = request.Options.Replay == ReplayPolicy.Disabled
            ? []
            : BuildRoutes(crawlManifest, trafficManifest, diagnostics);

        if (request.Options.Replay == ReplayPolicy.Disabled)
        {
            diagnostics.Add(new CloneDiagnostic(
                CloneDiagnosticLevel.Info,
                "replay.disabled",
                "Replay route generation was disabled by options."));
        }

        // Runs after BuildRoutes, so capture-level warnings follow the per-exchange ones in the
        // list.
        AddManifestDiagnostics(crawlManifest, trafficManifest, routes, diagnostics, routesBuilt: request.Options.Replay != ReplayPolicy.Disabled);

        // The manifest carries its own target file, because WriteReplayManifestAsync receives only
        // the manifest.
        var replayManifestFile = GetReplayManifestFile(request.Project.ProjectRoot);
        var manifest = new ReplayManifest(
            crawlManifest.BaseUrl,
            generatedAt,
            ReplayRuntimeKind.Aspire,
            BuildPatterns(crawlManifest, trafficManifest, routes),
            routes,
            BuildBrowserStateInventory(trafficManifest),
            diagnostics,
            replayManifestFile);

        // The file is written before returning; a write failure propagates and no manifest is
        // returned.
        await ManifestJson.WriteReplayManifestAsync(manifest, cancellationToken).ConfigureAwait(false);
        return manifest;
    }

    /// <summary>
    /// Example: a project root of /work/site gives /work/site/replay/replay-manifest.v1.json.
    /// </summary>
    public static FileInfo GetReplayManifestFile(DirectoryInfo projectRoot)
    {
        ArgumentNullException.ThrowIfNull(projectRoot);

        return new FileInfo(Path.Combine(projectRoot.FullName, "replay", ReplayManifestFileName));
    }

    private static IReadOnlyList<ReplayRouteRule> BuildRoutes(
        CrawlManifest crawlManifest,
        TrafficCaptureManifest trafficManifest,
        List<CloneDiagnostic> diagnostics)
    {
        // Alternate base URLs plus both manifests' base URLs count as same-origin; duplicates are
        // harmless because the list is only searched with Any.
        var originUrls = crawlManifest.AlternateBaseUrls
            .Concat([crawlManifest.BaseUrl, trafficManifest.BaseUrl])
            .ToArray();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var routes = new List<ReplayRouteRule>();

        // OrderBy is stable, so the earliest capture of a key is kept, and exchanges with equal
        // timestamps keep their manifest order.
        foreach (var exchange in trafficManifest.Exchanges.OrderBy(exchange => exchange.CapturedAtUtc))
        {
            // Exchanges without a response produce a warning and consume no route id.
            if (exchange.Response is null)
            {
                diagnostics.Add(new CloneDiagnostic(
                    CloneDiagnosticLevel.Warning,
                    "replay.route.no-response",
                    "Captured request cannot be replayed because no response was captured.")
                {
                    Url = exchange.Request.Url,
                    Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["exchangeId"] = exchange.Id
                    }
                });
                continue;
            }

            // Normalizing first makes "get " and "GET" produce the same key.
            var method = NormalizeMethod(exchange.Request.Method);
            var matchKind = SelectMatchKind(exchange, originUrls);
            var pattern = BuildPattern(exchange.Request.Url, matchKind);
            var key = BuildRouteKey(exchange, method, matchKind, pattern);
            // HashSet.Add returns false for a key already seen, so later duplicates are reported
            // and dropped.
            if (!keys.Add(key))
            {
                diagnostics.Add(new CloneDiagnostic(
                    CloneDiagnosticLevel.Warning,
                    "replay.route.duplicate",
                    "Multiple captured responses map to the same replay route; the first capture was kept.")
                {
                    Url = exchange.Request.Url,
                    Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["exchangeId"] = exchange.Id
                    }
                });
                continue;
            }

            // Mutations are still routed; the info entry only flags that the same captured
            // response will be returned every time.
            if (exchange.Request.IsMutation)
            {
                diagnostics.Add(new CloneDiagnostic(
                    CloneDiagnosticLevel.Info,
                    "replay.route.mutation",
                    "Captured mutation request will be replayed as a fixed response.")
                {
                    Url = exchange.Request.Url,
                    Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["exchangeId"] = exchange.Id,
                        ["method"] = method
                    }
                });
            }

            // Ids come from the count of kept routes, so skipped exchanges leave no gaps: the
            // third kept route is "route-0003". The format pads to four digits, and longer numbers
            // print in full.
            routes.Add(new ReplayRouteRule(
                $"route-{routes.Count + 1:0000}",
                matchKind,
                method,
                pattern,
                exchange.Id));
        }

        return routes;
    }

    /// <summary>
    /// A body hash takes precedence over origin, so a cross-origin request with a hashed body still
    /// gets ExactBodyHash and therefore a path-and-query pattern.
    /// </summary>
    private static ReplayMatchKind SelectMatchKind(
        CapturedHttpExchange exchange,
        IReadOnlyList<Uri> originUrls)
    {
        if (!string.IsNullOrEmpty(exchange.Request.Body?.Sha256Hash))
        {
            return ReplayMatchKind.ExactBodyHash;
        }

        return IsSameOrigin(exchange.Request.Url, originUrls)
            ? ReplayMatchKind.PathAndQuery
            : ReplayMatchKind.AbsoluteUrl;
    }

    /// <summary>
    /// Only AbsoluteUrl keeps scheme and host; PathAndQuery and ExactBodyHash patterns are both
    /// path plus query.
    /// </summary>
    private static string BuildPattern(Uri url, ReplayMatchKind matchKind)
    {
        return matchKind switch
        {
            ReplayMatchKind.AbsoluteUrl => CanonicalAbsoluteUrl(url),
            _ => PathAndQuery(url)
        };
    }

    /// <summary>
    /// Example key: "POST|ExactBodyHash|/api/items?x=1|&lt;hash&gt;". Without the hash part, two
    /// POSTs to one path with different bodies would collide and the later one would be dropped as
    /// a duplicate.
    /// </summary>
    private static string BuildRouteKey(
        CapturedHttpExchange exchange,
        string method,
        ReplayMatchKind matchKind,
        string pattern)
    {
        var bodyDiscriminator = matchKind == ReplayMatchKind.ExactBodyHash
            ? exchange.Request.Body?.Sha256Hash ?? string.Empty
            : string.Empty;

        return string.Join('|', method, matchKind, pattern, bodyDiscriminator);
    }

    private static void AddManifestDiagnostics(
        CrawlManifest crawlManifest,
        TrafficCaptureManifest trafficManifest,
        IReadOnlyList<ReplayRouteRule> routes,
        List<CloneDiagnostic> diagnostics,
        bool routesBuilt)
    {
        // Only the two base URLs are compared; alternate base URLs are not consulted here.
        if (!SameOrigin(crawlManifest.BaseUrl, trafficManifest.BaseUrl))
        {
            diagnostics.Add(new CloneDiagnostic(
                CloneDiagnosticLevel.Warning,
                "replay.capture.base-url-mismatch",
                "Crawl and traffic capture manifests have different base origins.")
            {
                Url = trafficManifest.BaseUrl
            });
        }

        if (trafficManifest.Exchanges.Count == 0)
        {
            diagnostics.Add(new CloneDiagnostic(
                CloneDiagnosticLevel.Warning,
                "replay.capture.empty",
                "Traffic capture manifest did not contain any exchanges."));
        }

        // With replay disabled no routes were built, so the route checks below would only misreport
        // the capture.
        if (!routesBuilt)
        {
            return;
        }

        // Because the first exchange of every key is kept, an empty route list with captured
        // traffic means no exchange had a response.
        if (routes.Count == 0 && trafficManifest.Exchanges.Count > 0)
        {
            diagnostics.Add(new CloneDiagnostic(
                CloneDiagnosticLevel.Warning,
                "replay.route.empty",
                "Traffic was captured, but no replayable responses were available."));
        }

        // Only path-only patterns can be compared with a page's path and query. The comparison
        // ignores case, so /About matches a route for /about.
        var captureRoutePatterns = routes
            .Where(route => route.MatchKind is ReplayMatchKind.PathAndQuery or ReplayMatchKind.ExactBodyHash)
            .Select(route => route.Pattern)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var page in crawlManifest.Pages)
        {
            if (captureRoutePatterns.Contains(PathAndQuery(page.Url)))
            {
                continue;
            }

            diagnostics.Add(new CloneDiagnostic(
                CloneDiagnosticLevel.Info,
                "replay.crawl.page-not-routed",
                "Crawled page was not present as a same-origin replay route; mirror fallback may serve it.")
            {
                Url = page.Url
            });
        }
    }

    /// <summary>
    /// The confidence value serves both as the descriptor's priority and as the match confidence,
    /// and the match is always marked as matched.
    /// </summary>
    private static SelectedClonePattern CreateSelectedPattern(
        string id,
        string label,
        ClonePatternCategory category,
        IReadOnlyList<string> triggers,
        IReadOnlyList<ClonePatternCapability> capabilities,
        int confidence,
        string reason)
    {
        var descriptor = new ClonePatternDescriptor(id, label, category, triggers)
        {
            Priority = confidence,
            Capabilities = capabilities
        };

        return new SelectedClonePattern(descriptor, new ClonePatternMatch(id, true, confidence, reason));
    }

    /// <summary>
    /// Collects the distinct origins of exchanges that sent a cookie or received a set-cookie
    /// header, compared case-insensitively by absolute URI. The third inventory argument is always
    /// empty here.
    /// </summary>
    private static BrowserStateInventory BuildBrowserStateInventory(TrafficCaptureManifest trafficManifest)
    {
        var storageOrigins = trafficManifest.Exchanges
            .Where(exchange => HasHeader(exchange.Request.Headers, "cookie")
                || exchange.Response is not null && HasHeader(exchange.Response.Headers, "set-cookie"))
            .Select(exchange => Origin(exchange.Request.Url))
            .DistinctBy(uri => uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new BrowserStateInventory(
            trafficManifest.CapturedAtUtc,
            storageOrigins,
            []);
    }

    private static bool IsApiLikeExchange(CapturedHttpExchange exchange)
    {
        return exchange.Request.Kind is HttpExchangeKind.Fetch
            or HttpExchangeKind.Xhr
            or HttpExchangeKind.Api
            or HttpExchangeKind.Json
            or HttpExchangeKind.Graphql
            or HttpExchangeKind.WebSocketUpgrade;
    }

    /// <summary>
    /// Scans keys case-insensitively instead of relying on the dictionary's own comparer, so
    /// "Cookie" and "cookie" both match.
    /// </summary>
    private static bool HasHeader(IReadOnlyDictionary<string, string> headers, string headerName)
    {
        return headers.Keys.Any(key => string.Equals(key, headerName, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSameOrigin(Uri url, IReadOnlyList<Uri> originUrls)
    {
        return originUrls.Any(origin => SameOrigin(url, origin));
    }

    private static bool SameOrigin(Uri left, Uri right)
    {
        return string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
            && left.Port == right.Port;
    }

    private static Uri Origin(Uri url)
    {
        return new UriBuilder(url)
        {
            Path = "/",
            Query = string.Empty,
            Fragment = string.Empty
        }.Uri;
    }

    /// <summary>
    /// Falls back to "/" for an empty path and query; the fragment is never included.
    /// </summary>
    private static string PathAndQuery(Uri url)
    {
        return string.IsNullOrEmpty(url.PathAndQuery) ? "/" : url.PathAndQuery;
    }

    private static string CanonicalAbsoluteUrl(Uri url)
    {
        return new UriBuilder(url)
        {
            Scheme = url.Scheme.ToLowerInvariant(),
            Host = url.Host.ToLowerInvariant(),
            Fragment = string.Empty
        }.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Blank or missing methods default to GET; others are trimmed and uppercased.
    /// </summary>
    private static string NormalizeMethod(string method)
    {
        return string.IsNullOrWhiteSpace(method) ? "GET" : method.Trim().ToUpperInvariant();
    }
}
