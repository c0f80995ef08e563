namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// The family a clone pattern belongs to; Fallback patterns match when nothing more specific does.
/// </summary>
public enum ClonePatternCategory
{
    Fallback,
    Framework,
    Hosting,
    Api,
    Routing
}

/// <summary>
/// What a clone pattern can do for a clone beyond detecting its site.
/// </summary>
public enum ClonePatternCapability
{
    Detect,
    TuneCrawl,
    Rewrite,
    CaptureTraffic,
    CaptureState,
    Explore,
    Replay,
    Emulate
}

/// <summary>
/// How a site produces its pages, from plain files to live client-side applications.
/// </summary>
public enum CloneAppKind
{
    Unknown,
    StaticSite,
    ServerRendered,
    HydratedServerRendered,
    SinglePageApplication,
    ApiBackedApplication,
    RealtimeApplication
}
