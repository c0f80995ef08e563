/*
 * Runs the incremental website clone against a project that persists under the work root. The
 * previous crawl and traffic manifests are read first. A new crawl is merged into them and
 * compared with the previous snapshot. The merged manifests then feed the mirror, the replay plan,
 * the pattern selection and the Hugo export. The export is copied over the published root, and an
 * HTML change report is written. Each stage reads files written by an earlier stage, so the order
 * of the calls in RunAsync matters.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;
using SoldaLix.Tools.WebsiteCloner.Core.Serialization;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;
using SoldaLix.Tools.WebsiteCloner.Core.Strategies;

namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// The website pipeline: crawl, merge with and compare to the previous crawl, mirror, plan
/// replay, select clone patterns, export Hugo and publish the export into the published root.
/// Work files stay in the project under the work root, so the next run can compare with this one.
/// </summary>
public sealed class WebsiteCloneApplication(
    IWebsiteClonerStageServices services,
    IWebsiteCloneOutput? output,
    Func<DirectoryInfo> getWorkRoot,
    Func<DirectoryInfo> getPublishedExportRoot,
    IWebsiteCloneClock? clock = null,
    WebsiteCloneDefaults? defaults = null,
    IProgress<CloneProgress>? progress = null)
{
    /// <summary>
    /// These names locate the previous run's manifests in CloneOutRoot and the pattern selection in
    /// ProjectRoot.
    /// </summary>
    private const string CrawlManifestFileName = "site.v2.json";
    private const string TrafficCaptureFileName = "traffic-capture.v1.json";
    private const string PatternSelectionFileName = "pattern-selection.v1.json";
    private readonly IWebsiteCloneClock _clock = clock ?? new SystemWebsiteCloneClock();
    private readonly WebsiteCloneDefaults _defaults = defaults ?? new WebsiteCloneDefaults();

    public async Task<WebsiteCloneRunResult> RunAsync(WebsiteCloneRunRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var startUrl = request.StartUrl;
        var workRoot = getWorkRoot();
        var publishedRoot = getPublishedExportRoot();
        var project = SiteProject.FromUrl(startUrl, workRoot);
        progress?.Report(new CloneProgress(CloneStage.DiscoverLinks, 0, null, "Preparing " + startUrl.AbsoluteUri));

        // The previous crawl is read, and its rendered pages captured, before this crawl
        // overwrites them.
        var crawlFile = new FileInfo(Path.Combine(project.CloneOutRoot.FullName, CrawlManifestFileName));
        var trafficFile = new FileInfo(Path.Combine(project.CloneOutRoot.FullName, TrafficCaptureFileName));
        var previousCrawl = crawlFile.Exists ? await ManifestJson.ReadCrawlManifestAsync(crawlFile, cancellationToken).ConfigureAwait(false) : null;
        var previousTraffic = trafficFile.Exists ? await ManifestJson.ReadTrafficCaptureManifestAsync(trafficFile, cancellationToken).ConfigureAwait(false) : null;
        // On a first run there is no previous manifest, so the comparison is made against an empty
        // snapshot that holds only the start URL and its normalized key.
        var previousSnapshot = previousCrawl is null
            ? new CrawlSnapshot(startUrl, CrawlComparer.NormalizeUrlKey(startUrl), [])
            : await CrawlSnapshot.CreateAsync(project, previousCrawl, cancellationToken).ConfigureAwait(false);

        // A request page limit replaces the default MaxPages. For example, PageLimit 20 crawls at
        // most 20 pages, and a null limit keeps the default.
        var crawlerOptions = _defaults.Crawler with { MaxPages = request.PageLimit ?? _defaults.Crawler.MaxPages };
        if (request.FastMode)
        {
            // Fast mode turns off simulated browsing and the delay between pages, and leaves every
            // other crawler option as it was.
            crawlerOptions = crawlerOptions with { SimulateUserBrowsing = false, PlaywrightPageDelay = TimeSpan.Zero };
        }

        var crawl = await services.Spider.SpiderAsync(new SpiderRequest(startUrl, project, crawlerOptions), cancellationToken).ConfigureAwait(false);
        if (crawl.Pages.Count == 0)
        {
            throw new WebsiteCloneException($"No page of {startUrl.AbsoluteUri} could be crawled.");
        }

        var mergedCrawl = CrawlManifestCollectionMerger.Merge(previousCrawl!, crawl, startUrl);
        await ManifestJson.WriteCrawlManifestAsync(mergedCrawl, cancellationToken).ConfigureAwait(false);
        // The traffic file is read again after the crawl, so the merge combines what the file
        // holds now with the copy read before the crawl.
        var traffic = await ManifestJson.ReadTrafficCaptureManifestAsync(trafficFile, cancellationToken).ConfigureAwait(false);
        var mergedTraffic = TrafficCaptureManifestCollectionMerger.Merge(previousTraffic, traffic, startUrl);
        await ManifestJson.WriteTrafficCaptureManifestAsync(mergedTraffic, cancellationToken).ConfigureAwait(false);
        // The merged crawl is compared, not this crawl alone, so pages kept from earlier crawls
        // are part of the new snapshot.
        var comparison = CrawlComparer.Compare(
            previousSnapshot,
            await CrawlSnapshot.CreateAsync(project, mergedCrawl, cancellationToken).ConfigureAwait(false));
        output?.WriteLine($"Crawled {crawl.PageCount} pages; {(comparison.HasMaterialChanges ? "changes found" : "no changes")} since the previous crawl");

        // The mirror, and the replay plan after it, both read the merged manifest files rather
        // than this crawl's own manifest.
        var mirror = await services.Downloader.DownloadAsync(
            new DownloadRequest(project, mergedCrawl.ManifestFile, _defaults.Download),
            cancellationToken).ConfigureAwait(false);
        var replay = await services.ReplayPlanner.BuildAsync(
            new ReplayBuildRequest(project, mergedCrawl.ManifestFile, mergedTraffic.ManifestFile, _defaults.Replay),
            cancellationToken).ConfigureAwait(false);
        var patternFile = await WritePatternSelectionAsync(project, mergedCrawl, mergedTraffic, startUrl, cancellationToken).ConfigureAwait(false);
        // The Hugo export reads the mirror root that the download stage just filled, so it must
        // run after the download.
        var hugo = await services.HugoExporter.ExportAsync(
            new HugoExportRequest(project, project.MirrorRoot, project.HugoExportRoot, _defaults.Hugo),
            cancellationToken).ConfigureAwait(false);
        // The published manifest path is where the export manifest lands after the copy.
        var publishedManifest = Publish(project.HugoExportRoot, publishedRoot, hugo.ManifestFile);

        var report = CrawlChangeReport.FromComparison(
            comparison,
            previousCrawl?.ScannedAtUtc,
            mergedCrawl.ScannedAtUtc,
            crawlFile,
            mergedCrawl.ManifestFile,
            [
                new("crawl", previousCrawl is null ? "first crawl" : "compared with the previous crawl", $"{crawl.PageCount} pages crawled"),
                new("mirror", "mirrored", $"{mirror.Pages.Count} pages, {mirror.Assets.Count} assets"),
                new("replay", "planned", $"{replay.Routes.Count} routes"),
                new("export", "published", publishedRoot.FullName)
            ]);
        // The report writer reads the time through the clock, so an injected clock controls the
        // time it records.
        var reportFile = await new CrawlChangeHtmlReportWriter(() => _clock.Now).WriteAsync(project, report, cancellationToken).ConfigureAwait(false);
        output?.WriteLine("Change report: " + reportFile.FullName);
        progress?.Report(new CloneProgress(CloneStage.Complete, 1, 1, "Complete"));

        return new WebsiteCloneRunResult(
            startUrl,
            comparison.HasMaterialChanges,
            mergedCrawl.ManifestFile,
            mirror.ManifestFile,
            publishedManifest,
            reportFile,
            replay.ManifestFile,
            patternFile,
            mergedTraffic.ManifestFile,
            workRoot,
            publishedRoot);
    }

    /// <summary>
    /// Selects the clone patterns of the start page from its rendered HTML and the headers of its
    /// captured document response.
    /// </summary>
    private static async Task<FileInfo> WritePatternSelectionAsync(
        SiteProject project,
        CrawlManifest crawl,
        TrafficCaptureManifest traffic,
        Uri startUrl,
        CancellationToken cancellationToken)
    {
        // The crawled page whose Url equals the start URL is preferred. When no page matches, the
        // first crawled page is used.
        var page = crawl.Pages.FirstOrDefault(page => page.Url == startUrl) ?? crawl.Pages[0];
        // A page without a rendered file is probed with empty HTML.
        var html = page.RenderedPath is null
            ? string.Empty
            : await File.ReadAllTextAsync(Path.Combine(project.CloneOutRoot.FullName, page.RenderedPath), cancellationToken).ConfigureAwait(false);
        // The headers come from the last captured exchange for that page that has a response. When
        // there is none, an empty header set is used.
        var headers = traffic.Exchanges
            .LastOrDefault(exchange => exchange.Request.Url == page.Url && exchange.Response is not null)?
            .Response!.Headers ?? new Dictionary<string, string>();
        var selection = ClonePatternRegistry.CreateDefault().Select(new SiteProbe(startUrl, page.Url, page.StatusCode, headers, html));

        var file = new FileInfo(Path.Combine(project.ProjectRoot.FullName, PatternSelectionFileName));
        // The project folder may not exist yet on a first run, so it is created before the file is
        // written.
        file.Directory!.Create();
        await using var stream = file.Create();
        await System.Text.Json.JsonSerializer.SerializeAsync(stream, selection, ManifestJson.Options, cancellationToken).ConfigureAwait(false);
        return file;
    }

    /// <summary>
    /// Copies the export over the published root, replacing files of the same name and leaving
    /// everything else there, artifacts/ included, in place.
    /// </summary>
    private static FileInfo Publish(DirectoryInfo exportRoot, DirectoryInfo publishedRoot, FileInfo exportManifest)
    {
        // Every file under the export, in any subfolder, is copied to the same relative path under
        // the published root. For example, exportRoot/content/a.md goes to
        // publishedRoot/content/a.md. Files that exist only in the published root are left there.
        foreach (var file in exportRoot.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            var target = new FileInfo(Path.Combine(publishedRoot.FullName, Path.GetRelativePath(exportRoot.FullName, file.FullName)));
            target.Directory!.Create();
            file.CopyTo(target.FullName, overwrite: true);
        }

        // The manifest path is mapped to the published root in the same way as the copied files.
        return new FileInfo(Path.Combine(publishedRoot.FullName, Path.GetRelativePath(exportRoot.FullName, exportManifest.FullName)));
    }
}
