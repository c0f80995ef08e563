using SoldaLix.Tools.WebsiteCloner.Core.Stages;

namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Describes the website-clone stage services.
/// </summary>
public interface IWebsiteClonerStageServices
{
    /// <summary>
    /// Gets the spider stage used to crawl sites.
    /// </summary>
    ISiteSpider Spider { get; }

    /// <summary>
    /// Gets the downloader stage used to mirror crawled sites.
    /// </summary>
    ISiteDownloader Downloader { get; }

    /// <summary>
    /// Gets the replay-manifest planner used to build replay metadata.
    /// </summary>
    IReplayManifestPlanner ReplayPlanner { get; }

    /// <summary>
    /// Gets the Hugo exporter stage used for website-mode exports.
    /// </summary>
    IHugoExporter HugoExporter { get; }
}
