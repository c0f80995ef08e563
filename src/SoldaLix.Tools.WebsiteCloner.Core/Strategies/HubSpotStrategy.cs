/*
 * Recognizes HubSpot-served pages from raw HTML and response headers and supplies throttled crawl
 * settings for them. Match runs three checks in order and returns on the first hit: script-loader
 * markers give 80, other HubSpot strings in the HTML give 70, and a HubSpot header gives 60.
 * Otherwise it returns a non-match with 0 and an empty reason. Every comparison goes through
 * SiteStrategyProbeHelpers and ignores case.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

public sealed class HubSpotStrategy : ClonePatternSiteStrategy
{
    /// <summary>
    /// Match reads only Descriptor.Id from this object and tests its own literals, so editing the
    /// token list here does not change what this class detects.
    /// </summary>
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "hubspot",
        "HubSpot",
        ClonePatternCategory.Hosting,
        ["js.hs-scripts.com", "hs-script-loader", "hubspot", "x-hs-cache"])
    {
        Priority = 35,
        Capabilities =
        [
            ClonePatternCapability.Detect,
            ClonePatternCapability.TuneCrawl,
            ClonePatternCapability.CaptureTraffic
        ]
    };

    public override SiteStrategySettings Settings { get; } = new()
    {
        DisableHydration = true,
        MaxConcurrentDownloads = 4,
        MaxRequestsPerSecond = 2,
        PlaywrightMaxContexts = 1,
        PlaywrightMaxPagesPerContext = 1,
        PlaywrightPageDelay = TimeSpan.FromSeconds(0.5)
    };

    public override CloneAppKind AppKind => CloneAppKind.ServerRendered;

    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        if (SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "js.hs-scripts.com") ||
            SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "hs-script-loader"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                80,
                "found HubSpot script loader");
        }

        // Contains is a case-insensitive substring test over the whole markup, so "hubspot" also
        // matches "HubSpot" in text or inside any script URL.
        if (SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "hubspot") ||
            SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "hsforms") ||
            SiteStrategyProbeHelpers.Contains(
                evidence.Html,
                "hsforms.net"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                70,
                "found HubSpot signature in HTML");
        }

        // HasHeader compares whole header names, so "x-hs" matches only a header named exactly
        // x-hs, not x-hs-cache. A header with a blank value counts as absent.
        if (SiteStrategyProbeHelpers.HasHeader(evidence.Headers, "x-hs-cache") ||
            SiteStrategyProbeHelpers.HasHeader(evidence.Headers, "x-hs"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                60,
                "found HubSpot header");
        }

        return new ClonePatternMatch(Descriptor.Id, false, 0, "");
    }
}
