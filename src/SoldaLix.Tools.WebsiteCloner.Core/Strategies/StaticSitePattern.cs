/*
 * Recognises plain static HTML sites, accepting a page only when it shows no sign of dynamic
 * behaviour.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

internal sealed class StaticSitePattern : ClonePatternBase
{
    public override CloneAppKind AppKind => CloneAppKind.StaticSite;
    public override ClonePatternDescriptor Descriptor { get; } = new(
        "static-site",
        "Static site",
        ClonePatternCategory.Fallback,
        ["html", "css", "no dynamic markers"])
    {
        Priority = 0,
        Capabilities = [
            ClonePatternCapability.Detect,
            ClonePatternCapability.Rewrite
        ]
    };

    public override ClonePatternMatch Match(CloneEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        // Any API endpoint, browser storage, service worker, fetch( call or XMLHttpRequest mention
        // rules the page out before the status is checked.
        if (evidence.ApiEndpoints.Count > 0
            || evidence.UsesBrowserStorage
            || evidence.HasServiceWorker
            || SiteStrategyProbeHelpers.Contains(evidence.Html, "fetch(")
            || SiteStrategyProbeHelpers.Contains(evidence.Html, "XMLHttpRequest"))
        {
            return Unsupported();
        }

        // The status must be in 200–399, so a 301 with an html tag still gets 50 while a 404 page
        // is rejected.
        return evidence.StatusCode >= 200
               && evidence.StatusCode < 400
               && SiteStrategyProbeHelpers.Contains(evidence.Html, "<html")
            ? Supported(50, "HTML document without dynamic app evidence")
            : Unsupported();
    }
}
