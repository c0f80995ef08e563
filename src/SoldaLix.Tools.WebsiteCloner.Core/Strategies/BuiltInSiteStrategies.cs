/*
 * Registers the built-in site strategies and defines two of them, a catch-all fallback and a
 * VitePress detector. Each pairs a pattern descriptor with crawl-tuning settings and a Match
 * method that scores HTML evidence.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

public static class BuiltInSiteStrategies
{
    /// <summary>
    /// This shared array is what SiteStrategySelector.CreateDefault receives. The selector re-sorts
    /// strategies by Priority and then Id, so the order written here does not by itself decide
    /// which strategy is tried first.
    /// </summary>
    public static IReadOnlyList<ISiteStrategy> All { get; } = new ISiteStrategy[]
    {
        new VitePressStrategy(),
        new NextJsStrategy(),
        new WordPressStrategy(),
        new HubSpotStrategy(),
        new WixStrategy(),
        new DefaultSiteStrategy()
    };
}

public sealed class DefaultSiteStrategy : ClonePatternSiteStrategy
{
    public override CloneAppKind AppKind => CloneAppKind.Unknown;
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "default",
        "Default",
        ClonePatternCategory.Fallback,
        ["fallback"])
    {
        Priority = -100,
        Capabilities = [ClonePatternCapability.Detect]
    };

    public override SiteStrategySettings Settings { get; } = new()
    {
        DisableHydration = true,
        MaxConcurrentDownloads = 6,
        MaxRequestsPerSecond = 4
    };

    /// <summary>
    /// Matches any evidence, including empty HTML, with confidence 0, so this strategy never
    /// rejects a page.
    /// </summary>
    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        return new ClonePatternMatch(Descriptor.Id, true, 0, "fallback");
    }
}

public sealed class VitePressStrategy : ClonePatternSiteStrategy
{
    public override CloneAppKind AppKind => CloneAppKind.StaticSite;
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "vitepress",
        "VitePress",
        ClonePatternCategory.Framework,
        ["vitepress", "VPSidebar", "VPNavBar", "__vp_hash_map__"])
    {
        Priority = 50,
        Capabilities = [
            ClonePatternCapability.Detect,
            ClonePatternCapability.TuneCrawl,
            ClonePatternCapability.Rewrite
        ]
    };

    public override SiteStrategySettings Settings { get; } = new()
    {
        DisableHydration = true,
        MaxConcurrentDownloads = 8,
        MaxRequestsPerSecond = 6,
        PlaywrightMaxContexts = 2,
        PlaywrightMaxPagesPerContext = 4
    };

    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        var hasVitePress = SiteStrategyProbeHelpers.Contains(evidence.Html, "vitepress");
        // Sidebar markup counts only when both the sidebar and navbar markers appear; one of them
        // alone is not enough.
        var hasSidebar = SiteStrategyProbeHelpers.Contains(evidence.Html, "vpsidebar")
                         && SiteStrategyProbeHelpers.Contains(evidence.Html, "vpnavbar");
        var hasHashMap = SiteStrategyProbeHelpers.Contains(evidence.Html, ".__vp_hash_map__")
                         || SiteStrategyProbeHelpers.Contains(evidence.Html, "__vp_hash_map__");

        // The checks run in a fixed order and the first hit decides the result. HTML that passes
        // both the vitepress check and the sidebar check gets 90, not 70.
        if (hasVitePress)
        {
            return new ClonePatternMatch(Descriptor.Id, true, 90, "found VitePress signature in HTML");
        }

        if (hasSidebar)
        {
            return new ClonePatternMatch(Descriptor.Id, true, 70, "found VitePress sidebar markup");
        }

        if (hasHashMap)
        {
            return new ClonePatternMatch(Descriptor.Id, true, 70, "found VitePress hash map marker");
        }

        // When no marker is found, the result is unsupported with confidence 0 and an empty
        // reason.
        return new ClonePatternMatch(Descriptor.Id, false, 0, "");
    }
}
