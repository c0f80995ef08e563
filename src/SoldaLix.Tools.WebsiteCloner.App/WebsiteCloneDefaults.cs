/*
 * Gathers default settings for crawling, downloading, Hugo export and replay into one record. Each
 * property can be swapped with an initializer or a with-expression, and the other properties keep
 * their defaults.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed record WebsiteCloneDefaults
{
    /// <summary>
    /// MaxPages stays null, so no page cap is set here. Insecure TLS and file URLs are off, and
    /// each navigation gets a 60-second timeout.
    /// </summary>
    public CrawlerOptions Crawler { get; init; } = new()
    {
        MaxPages = null,
        CrawlMode = CrawlMode.ConstrainedBranch,
        CookiesPath = null,
        AuthorizedUrl = null,
        CheckpointUrl = null,
        StopAfterCheckpoint = false,
        CheckpointMaxPages = 25,
        AllowInsecureTls = false,
        AllowFileUrls = false,
        NavigationTimeout = TimeSpan.FromSeconds(60),
        PlaywrightLoadState = "domcontentloaded",
        PlaywrightPageDelay = TimeSpan.FromMilliseconds(500),
        ReuseBrowserSession = true,
        SimulateUserBrowsing = true,
        CaptureNetworkAssets = true
    };

    /// <summary>
    /// Allows eight concurrent downloads at six requests per second. The blocklists start as empty
    /// arrays, not null.
    /// </summary>
    public DownloadOptions Download { get; init; } = new()
    {
        MaxConcurrentDownloads = 8,
        MaxRequestsPerSecond = 6,
        FollowLinks = true,
        AllowFileUrls = false,
        DisableHydration = true,
        HttpTimeout = TimeSpan.FromSeconds(60),
        BlockedSources = Array.Empty<string>(),
        BlockedScriptTokens = Array.Empty<string>(),
        ReplayBootstrapEnabled = false,
        ReplayEndpointPath = "/__soldalix/replay/"
    };

    /// <summary>
    /// Hugo pages default to TOML front matter, non-draft, with assets under /assets/.
    /// </summary>
    public HugoExportOptions Hugo { get; init; } = new()
    {
        SiteTitle = "Cloned Site",
        DefaultLanguageCode = "en-us",
        AssetPrefix = "/assets/",
        FrontMatterFormat = "toml",
        Draft = false
    };

    /// <summary>
    /// Replay takes whatever defaults the ReplayOptions initializer sets.
    /// </summary>
    public ReplayOptions Replay { get; init; } = new();
}
