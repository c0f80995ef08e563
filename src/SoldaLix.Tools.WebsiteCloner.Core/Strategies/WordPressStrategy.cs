/*
 * Detects WordPress sites, supplies crawl limits with hydration disabled, and reports a
 * server-rendered app kind. Match tries the x-powered-by header, then any mention of "wordpress"
 * in the HTML, then wp-content or wp-includes asset paths, returning on the first hit. Otherwise
 * it returns a non-match with 0 and an empty reason.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

public sealed class WordPressStrategy : ClonePatternSiteStrategy
{
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "wordpress",
        "WordPress",
        ClonePatternCategory.Framework,
        ["x-powered-by: WordPress", "/wp-content/", "/wp-includes/"])
    {
        Priority = 40,
        Capabilities =
        [
            ClonePatternCapability.Detect,
            ClonePatternCapability.TuneCrawl,
            ClonePatternCapability.Rewrite
        ]
    };

    public override SiteStrategySettings Settings { get; } = new()
    {
        DisableHydration = true,
        MaxConcurrentDownloads = 6,
        MaxRequestsPerSecond = 4,
        PlaywrightMaxContexts = 2,
        PlaywrightMaxPagesPerContext = 3
    };

    public override CloneAppKind AppKind => CloneAppKind.ServerRendered;

    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        // Every positive branch returns 70, so only the reason string shows which check fired;
        // with both a header and HTML hit, the header reason wins because it runs first.
        if (SiteStrategyProbeHelpers.Contains(
                SiteStrategyProbeHelpers.HeaderValue(evidence.Headers, "x-powered-by"),
                "wordpress"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                70,
                "x-powered-by header indicates WordPress");
        }

        // Matching ignores case, so this hits any occurrence of "WordPress" in the markup,
        // including plain text, and the asset-path check below then runs only for pages that never
        // mention the name.
        if (SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "wordpress"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                70,
                "found WordPress signature in HTML");
        }

        if (SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "/wp-content/") ||
            SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "/wp-includes/"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                70,
                "found WordPress asset path");
        }

        return new ClonePatternMatch(Descriptor.Id, false, 0, "");
    }
}
