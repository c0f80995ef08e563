using SoldaLix.Tools.WebsiteCloner.Core.Stages;

namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Describes the page-clone stage services.
/// </summary>
public interface IPageCloneStageServices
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
    /// Gets the page-package exporter stage used for page-mode exports.
    /// </summary>
    IPagePackageExporter PagePackageExporter { get; }
}
