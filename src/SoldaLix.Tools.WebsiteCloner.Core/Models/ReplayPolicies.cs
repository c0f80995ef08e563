namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// How a replay route matches a request. The planner, the spider and the matcher name the same
/// kinds differently, so each alias shares its kind's value: AbsoluteUrl and Exact are Url, and
/// ExactBodyHash is BodyHashUrl.
/// </summary>
public enum ReplayMatchKind
{
    Url,
    AbsoluteUrl = Url,
    Exact = Url,
    PathAndQuery,
    BodyHashUrl,
    ExactBodyHash = BodyHashUrl,
    RoutePattern
}

public enum CloneDiagnosticLevel
{
    Info,
    Warning
}

/// <summary>
/// The host that serves a replay manifest.
/// </summary>
public enum ReplayRuntimeKind
{
    Aspire
}

/// <summary>
/// Enabled is the default, so replay routes are planned unless an option turns them off.
/// </summary>
public enum ReplayPolicy
{
    Enabled,
    Disabled
}

public enum TrafficCapturePolicy
{
    Full
}

public enum BrowserStateCapturePolicy
{
    Full
}

/// <summary>
/// None plans no exploration, Aggressive explores navigation only, and All also explores controls
/// and forms.
/// </summary>
public enum ExplorationDepth
{
    None,
    Aggressive,
    All
}

/// <summary>
/// Only UnsafeCrawl runs mutating interactions and RiskGated holds them for a risk gate; any other
/// policy, Allow included, blocks them.
/// </summary>
public enum MutationPolicy
{
    Allow,
    UnsafeCrawl,
    RiskGated
}
