/*
 * Detects Next.js pages and keeps hydration enabled for them. Match checks the x-powered-by header
 * first (85), then the __NEXT_DATA__ marker in the HTML (80), then next/head or next/font markers
 * (70), returning on the first hit. Otherwise it returns a non-match with 0 and an empty reason.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

public sealed class NextJsStrategy : ClonePatternSiteStrategy
{
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "nextjs",
        "Next.js",
        ClonePatternCategory.Framework,
        ["x-powered-by: Next.js", "__NEXT_DATA__", "next-head-count"])
    {
        Priority = 45,
        Capabilities =
        [
            ClonePatternCapability.Detect,
            ClonePatternCapability.TuneCrawl,
            ClonePatternCapability.CaptureState,
            ClonePatternCapability.Explore
        ]
    };

    /// <summary>
    /// Only these two values are set; every other limit keeps the SiteStrategySettings default.
    /// </summary>
    public override SiteStrategySettings Settings { get; } = new()
    {
        DisableHydration = false,
        PlaywrightPageDelay = TimeSpan.FromSeconds(0.75)
    };

    public override CloneAppKind AppKind => CloneAppKind.HydratedServerRendered;

    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        // HeaderValue returns an empty string when the header is missing, and Contains treats
        // empty as no match, so no null check is needed. For example, "x-powered-by: Next.js"
        // matches "next.js" despite the capital N.
        var poweredBy = SiteStrategyProbeHelpers.HeaderValue(evidence.Headers, "x-powered-by");
        if (SiteStrategyProbeHelpers.Contains(poweredBy, "next.js") ||
            SiteStrategyProbeHelpers.Contains(poweredBy, "nextjs"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                85,
                "x-powered-by indicates Next.js");
        }

        // Matching ignores case, so the lowercase token finds the __NEXT_DATA__ script id as the
        // page writes it.
        if (SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "__next_data__") ||
            SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "id=\"__next_data__\""))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                80,
                "found __NEXT_DATA__ marker");
        }

        if (SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "next-head-count") ||
            SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "data-next-font"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                70,
                "found next/head markers");
        }

        return new ClonePatternMatch(Descriptor.Id, false, 0, "");
    }
}
