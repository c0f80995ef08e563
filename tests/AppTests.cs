/*
 * Integration tests that run page mode and website mode against a shared test site server and
 * check what lands on disk. They cover the destination layout, the manifests each website run
 * writes, and change reports across repeated runs. They also cover keeping a page during a crawl
 * merge and replay route matching on a captured exchange. Tests that change the site restore it
 * afterwards, because the server is shared with the rest of the collection.
 */
using SoldaLix.Tools.WebsiteCloner.App;
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Serialization;
using SoldaLix.Tools.WebsiteCloner.Runtime;

namespace SoldaLix.Tools.WebsiteCloner.Tests;

/// <summary>
/// The collection shares one TestSiteServer fixture, so an override one test makes is visible to
/// others until it is undone.
/// </summary>
[Collection(TestSiteCollection.Name)]
public sealed class AppTests(TestSiteServer site)
{
    /// <summary>
    /// Collects written lines in memory so runs print nothing to the console; no test here reads
    /// them.
    /// </summary>
    private sealed class ListOutput : IWebsiteCloneOutput
    {
        public List<string> Lines { get; } = [];

        public void WriteLine(string value) => Lines.Add(value);
    }

    /// <summary>Runs website mode the way CloneRunner joins it: work files under artifacts/.</summary>
    private static Task<WebsiteCloneRunResult> CloneWebsiteAsync(Uri url, DirectoryInfo destination)
    {
        // The same progress recorder goes to both the stage services and the application, so both
        // report into one place.
        var progress = new RecordingProgress();
        // The work root sits under artifacts/website-cloner in the destination, which the test
        // below checks for the mirror manifest.
        var workRoot = new DirectoryInfo(Path.Combine(destination.FullName, "artifacts", "website-cloner"));
        return new WebsiteCloneApplication(
                WebsiteClonerStageServices.CreateDefault(output: null, progress: progress),
                new ListOutput(),
                () => workRoot,
                () => destination,
                clock: null,
                defaults: null,
                progress: progress)
            .RunAsync(new WebsiteCloneRunRequest(url, FastMode: true));
    }

    [Fact]
    public async Task PageModeWritesThePageBesideItsFiles()
    {
        // Each test gets a fresh folder, so earlier runs leave nothing behind that could pass a
        // check.
        var destination = CrawlingTests.NewWorkRoot();
        var services = WebsiteClonerStageServices.CreateDefault(output: null, progress: null);

        // With getWorkRoot null, the run's work files go under the system temp folder, as the last
        // assertion checks.
        var result = await new PageCloneApplication(services, new ListOutput(), getWorkRoot: null, clock: null, defaults: null, progress: null)
            .RunAsync(new PageCloneRunRequest(site.StartUrl, destination));

        Assert.Equal(Path.Combine(destination.FullName, "site.html"), result.HtmlFile.FullName);
        var html = File.ReadAllText(result.HtmlFile.FullName);
        // The saved page points at its files in a site_files folder named after it, keeping each
        // asset's URL path.
        Assert.Contains("src=\"site_files/site/images/logo.png\"", html);
        Assert.Contains("src=\"site_files/site/js/app.js\"", html);
        Assert.True(File.Exists(Path.Combine(destination.FullName, "site_files/site/images/bg.png")));
        Assert.StartsWith(Path.GetTempPath(), result.TempWorkRoot.FullName);
    }

    [Fact]
    public async Task WebsiteModePublishesTheHugoSiteIntoTheDestination()
    {
        var destination = CrawlingTests.NewWorkRoot();

        // Each website run crawls, mirrors and exports in fast mode into the destination.
        var result = await CloneWebsiteAsync(site.StartUrl, destination);

        Assert.True(File.Exists(Path.Combine(destination.FullName, "hugo.toml")));
        Assert.True(Directory.Exists(Path.Combine(destination.FullName, "layouts")));
        // The mirrored site's pages and assets end up under static/site in the Hugo project.
        foreach (var file in new[] { "index.html", "about.html", "hidden.html", "css/site.css", "images/bg.png", "images/logo.png", "js/app.js", "files/guide.pdf" })
        {
            Assert.True(File.Exists(Path.Combine(destination.FullName, "static/site", file)), file);
        }

        // Seven artifact files are checked. The array is nullable, and every entry is expected to
        // exist after a full run.
        FileInfo?[] files = [result.CrawlManifestFile, result.MirrorManifestFile, result.HugoManifestFile, result.ChangeReportFile,
            result.ReplayManifestFile, result.PatternSelectionFile, result.TrafficCaptureManifestFile];
        Assert.All(files, file => Assert.True(file!.Exists, file.FullName));
        // The Hugo manifest lands at the destination root, while the mirror manifest stays under
        // the artifacts work root.
        Assert.Equal(Path.Combine(destination.FullName, "hugo-export-manifest.v2.json"), result.HugoManifestFile.FullName);
        Assert.StartsWith(Path.Combine(destination.FullName, "artifacts", "website-cloner"), result.MirrorManifestFile.FullName);
    }

    [Fact]
    public async Task CloningAgainReportsTheChangedPageAndThenNoChange()
    {
        var destination = CrawlingTests.NewWorkRoot();
        // The first run sets the baseline that the next run compares against.
        await CloneWebsiteAsync(site.StartUrl, destination);
        try
        {
            // Changes only hidden.html, so the report should name that page and not about.html.
            site.Override("/site/hidden.html", "<!doctype html><html><head><title>Hidden</title></head><body><h1>Changed</h1></body></html>");
            var changed = await CloneWebsiteAsync(site.StartUrl, destination);
            // The day's report is replaced by the next run, so it is read first.
            var report = File.ReadAllText(changed.ChangeReportFile.FullName);
            // A third run with unchanged content must report no change.
            var unchanged = await CloneWebsiteAsync(site.StartUrl, destination);

            Assert.True(changed.CrawlChanged);
            // The report sits under changes/<eight digits>/changed-report.html; either path
            // separator is accepted.
            Assert.Matches(@"changes[\\/]\d{8}[\\/]changed-report\.html$", changed.ChangeReportFile.FullName);
            Assert.Contains("/site/hidden.html", report);
            Assert.DoesNotContain("/site/about.html", report);
            Assert.False(unchanged.CrawlChanged);
            var crawl = await ManifestJson.ReadCrawlManifestAsync(unchanged.CrawlManifestFile);
            // After three runs the crawl still holds three pages.
            Assert.Equal(3, crawl.Pages.Count);

            // A page that another entry still lists stays when the recrawl of its own entry no
            // longer finds it.
            var about = new Uri(site.StartUrl, "about.html");
            // The first argument lists an extra entry for about.html, and the second is a recrawl
            // without that page. The merge keeps about.html because an entry still names it.
            var merged = CrawlManifestCollectionMerger.Merge(
                crawl with { Entries = [.. crawl.Entries, new CrawlEntry(about, DateTimeOffset.UtcNow, [about])] },
                crawl with { Pages = [.. crawl.Pages.Where(page => page.Url != about)] },
                site.StartUrl);
            Assert.Contains(merged.Pages, page => page.Url == about);
        }
        finally
        {
            // Restoring in finally keeps the original page for the other tests in the collection
            // even when an assertion fails.
            site.Override("/site/hidden.html", null);
        }
    }

    [Fact]
    public async Task ReplayRouteMatcherFindsTheCapturedExchangeOfAWebsiteRun()
    {
        var result = await CloneWebsiteAsync(site.StartUrl, CrawlingTests.NewWorkRoot());
        var replay = await ManifestJson.ReadReplayManifestAsync(result.ReplayManifestFile!);
        var traffic = await ManifestJson.ReadTrafficCaptureManifestAsync(result.TrafficCaptureManifestFile!);
        var stylesheet = new Uri(site.StartUrl, "css/site.css");

        // A lowercase "get" still finds the GET exchange for the stylesheet, while POST finds
        // nothing.
        var match = new ReplayRouteMatcher(replay, traffic).Match(new ReplayRouteMatchRequest("get", stylesheet));

        Assert.NotNull(match);
        Assert.Equal(stylesheet, match.Exchange.Request.Url);
        // The route matches on path and query, and its pattern keeps the site's /site/ prefix.
        Assert.Equal((ReplayMatchKind.PathAndQuery, "/site/css/site.css"), (match.Route.MatchKind, match.Route.Pattern));
        Assert.Null(new ReplayRouteMatcher(replay, traffic).Match(new ReplayRouteMatchRequest("POST", stylesheet)));
        // A body-hash route's pattern is a path, which matches on every platform.
        var bodyHashRoute = match.Route with { MatchKind = ReplayMatchKind.BodyHashUrl };
        // The same route switched to BodyHashUrl still matches the stylesheet request.
        var byBody = new ReplayRouteMatcher(replay with { Routes = [bodyHashRoute] }, traffic).Match(new ReplayRouteMatchRequest("GET", stylesheet));
        Assert.Equal(bodyHashRoute, byBody?.Route);
    }
}
