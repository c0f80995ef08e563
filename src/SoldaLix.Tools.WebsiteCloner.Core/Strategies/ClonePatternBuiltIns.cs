/*
 * Provides two generic clone patterns that recognise API-driven and single-page sites from
 * CloneEvidence. ClonePatternBase gives each pattern helpers that stamp its descriptor Id on the
 * result. Each Match runs its checks from strongest to weakest and returns the first hit's fixed
 * confidence, or else a non-match. Descriptor priority and capabilities feed the registry's
 * ordering and its replay decision.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

internal abstract class ClonePatternBase : IClonePattern
{
    public abstract ClonePatternDescriptor Descriptor { get; }
    public abstract CloneAppKind AppKind { get; }

    public abstract ClonePatternMatch Match(CloneEvidence evidence);

    protected ClonePatternMatch Supported(int confidence, string reason)
    {
        return new ClonePatternMatch(Descriptor.Id, true, confidence, reason);
    }

    /// <summary>
    /// Confidence 0 and an empty reason mark a non-match; the registry filters on Supported alone.
    /// </summary>
    protected ClonePatternMatch Unsupported()
    {
        return new ClonePatternMatch(Descriptor.Id, false, 0, string.Empty);
    }
}

internal sealed class ApiBackedApplicationPattern : ClonePatternBase
{
    /// <summary>
    /// Priority 25 puts this pattern ahead of the single-page pattern (15) in registry order; it is
    /// also the only one of the two that lists Emulate.
    /// </summary>
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "api-backed-application",
        "API-backed application",
        ClonePatternCategory.Api,
        ["fetch", "XMLHttpRequest", "/api/", "/graphql"])
    {
        Priority = 25,
        Capabilities =
        [
            ClonePatternCapability.CaptureTraffic,
            ClonePatternCapability.CaptureState,
            ClonePatternCapability.Explore,
            ClonePatternCapability.Replay,
            ClonePatternCapability.Emulate
        ]
    };

    public override CloneAppKind AppKind => CloneAppKind.ApiBackedApplication;

    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        // Endpoints already extracted by CloneEvidenceFactory give the strongest signal at 90, and
        // client-call text gives 75. For example, HTML with axios.get but no /api/ path matches at
        // 75.
        if (evidence.ApiEndpoints.Count > 0)
        {
            return Supported(90, "found API endpoint evidence");
        }

        if (SiteStrategyProbeHelpers.Contains(evidence.Html, "graphql")
            || SiteStrategyProbeHelpers.Contains(evidence.Html, "XMLHttpRequest")
            || SiteStrategyProbeHelpers.Contains(evidence.Html, "fetch(")
            || SiteStrategyProbeHelpers.Contains(evidence.Html, "axios."))
        {
            return Supported(75, "found browser API client marker");
        }

        return Unsupported();
    }
}

internal sealed class SinglePageApplicationPattern : ClonePatternBase
{
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "single-page-application",
        "Single-page application",
        ClonePatternCategory.Routing,
        ["history.pushState", "id=\"app\"", "id=\"root\"", "data-reactroot"])
    {
        Priority = 15,
        Capabilities =
        [
            ClonePatternCapability.CaptureTraffic,
            ClonePatternCapability.CaptureState,
            ClonePatternCapability.Explore,
            ClonePatternCapability.Replay
        ]
    };

    public override CloneAppKind AppKind => CloneAppKind.SinglePageApplication;

    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        // A react, angular or vue marker is enough on its own at 85; nextjs and vitepress markers
        // do not count here.
        if (evidence.FrameworkMarkers.Any(marker =>
                marker.Equals("react", StringComparison.OrdinalIgnoreCase)
                || marker.Equals("angular", StringComparison.OrdinalIgnoreCase)
                || marker.Equals("vue", StringComparison.OrdinalIgnoreCase)))
        {
            return Supported(85, "found client framework marker");
        }

        // A DOM root marker needs pushState text or at least one script URL as well; for example,
        // <div id="root"> plus <script src="main.js"> scores 75.
        if (evidence.DomMarkers.Count > 0
            && (SiteStrategyProbeHelpers.Contains(evidence.Html, "history.pushState")
                || evidence.ScriptUrls.Count > 0))
        {
            return Supported(75, "found SPA root and script evidence");
        }

        // This last check, at 70, needs only routing or createRoot( text, with no other evidence.
        if (SiteStrategyProbeHelpers.Contains(evidence.Html, "data-router")
            || SiteStrategyProbeHelpers.Contains(evidence.Html, "createRoot("))
        {
            return Supported(70, "found client-side routing marker");
        }

        return Unsupported();
    }
}
