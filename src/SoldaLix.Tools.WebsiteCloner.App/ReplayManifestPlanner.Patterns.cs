/*
 * Decides which clone patterns the crawl and the traffic capture support, and gives each one a
 * weight and the evidence behind it. An API pattern weighted 90 is added before the static-site
 * fallback weighted 50. If there are no API-like exchanges and no pages, the list is empty.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed partial class ReplayManifestPlanner
{
    /// <summary>
    /// Names the patterns the capture shows, strongest first: an API-backed application when
    /// API-like exchanges were captured, and a static site whenever pages were rendered.
    /// </summary>
    private static IReadOnlyList<SelectedClonePattern> BuildPatterns(
        CrawlManifest crawlManifest,
        TrafficCaptureManifest trafficManifest,
        IReadOnlyList<ReplayRouteRule> routes)
    {
        var patterns = new List<SelectedClonePattern>();
        var apiExchanges = trafficManifest.Exchanges.Where(IsApiLikeExchange).ToArray();
        if (apiExchanges.Length > 0)
        {
            // The exchange ids that have a replay route, compared ordinally, are used to count how
            // many API exchanges were routed.
            var routedExchangeIds = routes.Select(route => route.ExchangeId).ToHashSet(StringComparer.Ordinal);
            // For example, 5 API-like exchanges, 3 of whose ids appear in routes, give the
            // evidence "5 API-like exchanges captured, 3 routed". The signals are the distinct
            // request kinds among those exchanges.
            patterns.Add(CreateSelectedPattern(
                "api-backed-application",
                "API-backed application",
                ClonePatternCategory.Api,
                apiExchanges.Select(exchange => exchange.Request.Kind.ToString()).Distinct(StringComparer.Ordinal).ToArray(),
                [ClonePatternCapability.CaptureTraffic, ClonePatternCapability.Replay, ClonePatternCapability.Emulate],
                90,
                $"{apiExchanges.Length} API-like exchanges captured, {apiExchanges.Count(exchange => routedExchangeIds.Contains(exchange.Id))} routed"));
        }

        // Any rendered page adds the static-site pattern, even when the API pattern was already
        // added.
        if (crawlManifest.Pages.Count > 0)
        {
            patterns.Add(CreateSelectedPattern(
                "static-site",
                "Static site",
                ClonePatternCategory.Fallback,
                ["rendered pages"],
                [ClonePatternCapability.Detect, ClonePatternCapability.Rewrite],
                50,
                $"{crawlManifest.PageCount} rendered pages"));
        }

        return patterns;
    }
}
