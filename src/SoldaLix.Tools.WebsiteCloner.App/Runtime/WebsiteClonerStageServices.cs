using SoldaLix.Tools.WebsiteCloner.App;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;
using SoldaLix.Tools.WebsiteCloner.Crawling;
using SoldaLix.Tools.WebsiteCloner.Exporting;
using SoldaLix.Tools.WebsiteCloner.Mirroring;

namespace SoldaLix.Tools.WebsiteCloner.Runtime;

/// <summary>
/// The real stages of both clone modes, in one object that serves the website and the page
/// pipelines.
/// </summary>
public sealed class WebsiteClonerStageServices(
    ISiteSpider spider,
    ISiteDownloader downloader,
    IReplayManifestPlanner replayPlanner,
    IHugoExporter hugoExporter,
    IPagePackageExporter pagePackageExporter) : IWebsiteClonerStageServices, IPageCloneStageServices
{
    public ISiteSpider Spider { get; } = spider;

    public ISiteDownloader Downloader { get; } = downloader;

    public IReplayManifestPlanner ReplayPlanner { get; } = replayPlanner;

    public IHugoExporter HugoExporter { get; } = hugoExporter;

    public IPagePackageExporter PagePackageExporter { get; } = pagePackageExporter;

    /// <summary>
    /// The stages log through output's WriteLine, when there is an output, and report to progress.
    /// </summary>
    public static WebsiteClonerStageServices CreateDefault(IWebsiteCloneOutput? output = null, IProgress<CloneProgress>? progress = null)
    {
        Action<string>? log = output is null ? null : output.WriteLine;
        return new WebsiteClonerStageServices(
            new SiteSpider(new PlaywrightPageCrawler(), log: log, progress: progress),
            new SiteDownloader(log, progress),
            new ReplayManifestPlanner(),
            new HugoExporter(new PhysicalHugoExportFileSystem(), log, progress),
            new PagePackageExporter(log, progress));
    }
}
