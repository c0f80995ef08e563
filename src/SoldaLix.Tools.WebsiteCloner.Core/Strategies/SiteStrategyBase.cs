namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

/// <summary>
/// Current evidence gathered from the start URL before deep mirroring begins.
/// </summary>
public sealed record SiteProbe(
    Uri BaseUrl,
    Uri FinalUrl,
    int StatusCode,
    IReadOnlyDictionary<string, string> Headers,
    string Html);

/// <summary>
/// Result returned by a site strategy detector.
/// </summary>
public sealed record SiteStrategyMatch(bool Supported, int Confidence = 0, string Reason = "");

/// <summary>
/// Strategy-provided defaults that can be overlaid before CLI options are applied.
/// </summary>
public sealed record SiteStrategySettings
{
    /// <summary>
    /// Null means the strategy leaves that setting to later defaults or CLI options.
    /// </summary>
    public bool? DisableHydration { get; init; }
    public int? MaxConcurrentDownloads { get; init; }
    public double? MaxRequestsPerSecond { get; init; }
    public int? PlaywrightMaxContexts { get; init; }
    public int? PlaywrightMaxPagesPerContext { get; init; }
    public TimeSpan? PlaywrightPageDelay { get; init; }
}

/// <summary>
/// Describes a first-party detector/tuning implementation for a known web application type.
/// The core mirror engine remains generic; strategies only enhance discovery and tuning.
/// </summary>
public interface ISiteStrategy
{
    string Id { get; }
    string Name { get; }
    /// <summary>
    /// Higher values are tried first by the selector.
    /// </summary>
    int Priority => 0;

    SiteStrategyMatch Supports(SiteProbe probe);

    /// <summary>
    /// Default recommendation sets nothing, so every setting stays null.
    /// </summary>
    SiteStrategySettings Recommend(SiteProbe probe, SiteStrategyMatch match) => new();
}
