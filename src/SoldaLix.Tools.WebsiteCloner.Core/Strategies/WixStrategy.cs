/*
 * Identifies Wix-hosted pages and applies throttled crawl settings with hydration disabled. Match
 * tries the HTML signatures first (80), then the x-wix-request-id header (70), returning on the
 * first hit. Otherwise it returns a non-match with 0 and an empty reason.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

public sealed class WixStrategy : ClonePatternSiteStrategy
{
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "wix",
        "Wix",
        ClonePatternCategory.Hosting,
        ["wixsite", "wix.com", "parastorage", "x-wix-request-id"])
    {
        Priority = 30,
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
        MaxRequestsPerSecond = 3,
        PlaywrightMaxContexts = 1,
        PlaywrightMaxPagesPerContext = 2
    };

    public override CloneAppKind AppKind => CloneAppKind.HydratedServerRendered;

    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        // Substring matching means "wix.com" also hits longer host names that contain it, as well
        // as any page text that mentions it.
        if (SiteStrategyProbeHelpers.Contains(evidence.Html, "wixsite") ||
            SiteStrategyProbeHelpers.Contains(evidence.Html, "wix.com") ||
            SiteStrategyProbeHelpers.Contains(evidence.Html, "parastorage"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                80,
                "found Wix signature in HTML");
        }

        // The header must be named exactly x-wix-request-id, in any case, and have a non-blank
        // value.
        if (SiteStrategyProbeHelpers.HasHeader(evidence.Headers, "x-wix-request-id"))
        {
            return new ClonePatternMatch(
                Descriptor.Id,
                true,
                70,
                "x-wix-request-id header present");
        }

        return new ClonePatternMatch(Descriptor.Id, false, 0, "");
    }
}
