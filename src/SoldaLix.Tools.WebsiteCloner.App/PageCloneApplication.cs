/*
 * Runs a one-page clone in three stages that share one SiteProject under the work root: a
 * single-page crawl, a mirror built from the crawl manifest, and a page package built from the
 * mirror manifest. Each stage reads the manifest file the stage before it wrote, so the order
 * cannot change. An empty crawl stops the run before anything is mirrored. The result holds the
 * work root and every manifest and output path.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;

namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// The page pipeline: crawls the one page, mirrors it with its assets, and packages it into the
/// destination folder. Work files go to a new folder under the system temp folder unless a work
/// root is given.
/// </summary>
public sealed class PageCloneApplication(
    IPageCloneStageServices services,
    IWebsiteCloneOutput? output,
    Func<DirectoryInfo>? getWorkRoot = null,
    IWebsiteCloneClock? clock = null,
    WebsiteCloneDefaults? defaults = null,
    IProgress<CloneProgress>? progress = null)
{
    private readonly WebsiteCloneDefaults _defaults = defaults ?? new WebsiteCloneDefaults();

    public async Task<PageCloneRunResult> RunAsync(PageCloneRunRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Directory.CreateTempSubdirectory makes a new uniquely named folder on each run. Nothing
        // here deletes it, and its path is returned in the result.
        var workRoot = getWorkRoot?.Invoke() ?? Directory.CreateTempSubdirectory("website-cloner-page-");
        var project = SiteProject.FromUrl(request.StartUrl, workRoot);
        // The total is 1 because this run reports only a start at 0 of 1 and a finish at 1 of 1.
        progress?.Report(new CloneProgress(CloneStage.DiscoverLinks, 0, 1, "Preparing " + request.StartUrl.AbsoluteUri));

        // The with expression copies the default crawler options and forces SinglePage, so the
        // shared defaults object is left unchanged.
        var crawl = await services.Spider.SpiderAsync(
            new SpiderRequest(request.StartUrl, project, _defaults.Crawler with { CrawlMode = CrawlMode.SinglePage }),
            cancellationToken).ConfigureAwait(false);
        if (crawl.Pages.Count == 0)
        {
            throw new WebsiteCloneException($"The page {request.StartUrl.AbsoluteUri} could not be crawled.");
        }

        // When no clock was given, a system clock is created only for this line. The "t" format
        // prints a short time.
        output?.WriteLine($"Crawled {request.StartUrl.AbsoluteUri} at {(clock ?? new SystemWebsiteCloneClock()).Now:t}");
        var mirror = await services.Downloader.DownloadAsync(
            new DownloadRequest(project, crawl.ManifestFile, _defaults.Download),
            cancellationToken).ConfigureAwait(false);
        var package = await services.PagePackageExporter.ExportAsync(
            new PagePackageExportRequest(mirror.ManifestFile, request.DestinationRoot, new PagePackageExportOptions()),
            cancellationToken).ConfigureAwait(false);
        progress?.Report(new CloneProgress(CloneStage.Complete, 1, 1, "Complete"));

        return new PageCloneRunResult(
            request.StartUrl,
            workRoot,
            crawl.ManifestFile,
            mirror.ManifestFile,
            package.PackageRoot,
            package.HtmlFile,
            package.AssetRoot);
    }
}
