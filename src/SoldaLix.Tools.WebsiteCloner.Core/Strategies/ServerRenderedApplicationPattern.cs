/*
 * Detects classic server-rendered HTML applications. It first rejects pages that show client-side
 * framework or API evidence, then looks for server-side signs such as a server header, forms or a
 * canonical link.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

internal sealed class ServerRenderedApplicationPattern : ClonePatternBase
{
    public override CloneAppKind AppKind => CloneAppKind.ServerRendered;
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "server-rendered",
        "Server-rendered application",
        ClonePatternCategory.Framework,
        ["server header", "form action", "canonical link"])
    {
        Priority = 5,
        Capabilities = [
            ClonePatternCapability.Detect,
            ClonePatternCapability.TuneCrawl,
            ClonePatternCapability.Rewrite
        ]
    };

    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        // A framework marker must equal react, angular or vue ignoring case, so a marker such as
        // react-dom does not cause rejection. Any recorded API endpoint also rules this pattern
        // out.
        if (evidence.ApiEndpoints.Count > 0
            || evidence.FrameworkMarkers.Any(marker =>
                marker.Equals("react", StringComparison.OrdinalIgnoreCase)
                || marker.Equals("angular", StringComparison.OrdinalIgnoreCase)
                || marker.Equals("vue", StringComparison.OrdinalIgnoreCase)))
        {
            return Unsupported();
        }

        // A server header alone is not enough: the HTML must also contain an html, body or main
        // tag, and then confidence is 65.
        if (SiteStrategyProbeHelpers.HasHeader(evidence.Headers, "server") && LooksLikeHtmlDocument(evidence.Html))
        {
            return Supported(65, "server header with HTML document");
        }

        // Canonical links are checked with both double and single quotes. Either one, or any form
        // tag, yields 60.
        return SiteStrategyProbeHelpers.Contains(evidence.Html, "<form")
               || SiteStrategyProbeHelpers.Contains(evidence.Html, "rel=\"canonical\"")
               || SiteStrategyProbeHelpers.Contains(evidence.Html, "rel='canonical'")
            ? Supported(60, "found server-rendered page marker")
            : Unsupported();
    }

    private static bool LooksLikeHtmlDocument(string html)
    {
        return SiteStrategyProbeHelpers.Contains(html, "<html")
               || SiteStrategyProbeHelpers.Contains(html, "<body")
               || SiteStrategyProbeHelpers.Contains(html, "<main");
    }
}
