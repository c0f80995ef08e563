/*
 * Drives the crawling stage against the shared loopback test site and checks what it leaves
 * behind. CrawlAsync wraps a SiteSpider around a new PlaywrightPageCrawler and is reused by the
 * mirroring tests, while NewWorkRoot gives every test that writes files its own folder so runs
 * never share output. The spider tests read manifests back from disk instead of trusting only the
 * returned object. The sitemap test points the shared server at a listener that never answers, and
 * the cookie test checks session use and disposal order. The last test drives the exploration
 * planner on in-memory elements with no browser.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SoldaLix.Tools.WebsiteCloner.BrowserCookies;
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;
using SoldaLix.Tools.WebsiteCloner.Core.Serialization;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;
using SoldaLix.Tools.WebsiteCloner.Crawling;

namespace SoldaLix.Tools.WebsiteCloner.Tests;

/// <summary>
/// Records progress as it is reported, unlike Progress&lt;T&gt;, which posts it later.
/// </summary>
public sealed class RecordingProgress : IProgress<CloneProgress>
{
    /// <summary>
    /// A concurrent queue, so reports enqueued from whatever thread the reporter runs on are kept
    /// in arrival order without locking.
    /// </summary>
    public ConcurrentQueue<CloneProgress> Reports { get; } = new();

    public void Report(CloneProgress value) => Reports.Enqueue(value);
}

/// <summary>
/// Joins the xUnit collection whose fixture is one TestSiteServer, so every test class here talks
/// to the same server and xUnit runs these tests one at a time rather than in parallel.
/// </summary>
[Collection(TestSiteCollection.Name)]
public sealed class CrawlingTests(TestSiteServer site)
{
    /// <summary>
    /// Each call creates a new uniquely named folder under the system temp directory; nothing here
    /// deletes it afterwards.
    /// </summary>
    public static DirectoryInfo NewWorkRoot() =>
        Directory.CreateTempSubdirectory("website-cloner-tests-");

    /// <summary>
    /// Only CrawlMode is set on the options, so every other crawler setting keeps its default; the
    /// crawler is built without a cookie provider argument.
    /// </summary>
    public static async Task<CrawlManifest> CrawlAsync(SiteProject project, Uri startUrl, CrawlMode mode, IProgress<CloneProgress>? progress = null) =>
        await new SiteSpider(new PlaywrightPageCrawler(), progress: progress)
            .SpiderAsync(new SpiderRequest(startUrl, project, new CrawlerOptions { CrawlMode = mode }));

    [Fact]
    public async Task SpiderCrawlsLinkedAndSitemapPagesWithinScope()
    {
        var project = SiteProject.FromUrl(site.StartUrl, NewWorkRoot());
        var progress = new RecordingProgress();

        var manifest = await CrawlAsync(project, site.StartUrl, CrawlMode.Bfs, progress);

        // Reads site.v2.json back from the project's clone output folder, so the assertions cover
        // the persisted manifest and not just the returned object.
        var read = await ManifestJson.ReadCrawlManifestAsync(new FileInfo(Path.Combine(project.CloneOutRoot.FullName, "site.v2.json")));
        // Order() sorts the paths so the check does not depend on visit order; exactly three
        // pages, so /outside.html, which the home page links to as an absolute address, must be
        // left out.
        Assert.Equal(
            ["/site/", "/site/about.html", "/site/hidden.html"],
            read.Pages.Select(page => page.Url.AbsolutePath).Order());
        // Matched by full URL equality with the start URL, /site/ with its trailing slash.
        var home = read.Pages.Single(page => page.Url == site.StartUrl);
        Assert.Contains(home.Assets, asset => asset.Url.AbsolutePath == "/site/files/guide.pdf");
        Assert.Contains(home.Assets, asset => asset.Url.AbsolutePath == "/site/images/bg.png");
        // RenderedPath is relative to CloneOutRoot; the saved HTML must hold the page's heading.
        Assert.Contains("<h1>Home</h1>", File.ReadAllText(Path.Combine(project.CloneOutRoot.FullName, home.RenderedPath!)));
        // Only the first URL of the single entry is compared: the start page must lead that list.
        Assert.Equal([site.StartUrl], read.Entries.Single().PageUrls.Take(1));
        var traffic = await ManifestJson.ReadTrafficCaptureManifestAsync(new FileInfo(Path.Combine(project.CloneOutRoot.FullName, "traffic-capture.v1.json")));
        // The response may be null, so ?. is used and an exchange without a response simply fails
        // the match.
        Assert.Contains(traffic.Exchanges, exchange => exchange.Request.Url.AbsolutePath == "/site/css/site.css" && exchange.Response?.StatusCode == 200);
        // PageCount on the returned manifest must agree with the three pages read from disk.
        Assert.Equal(3, manifest.PageCount);
        Assert.Contains(progress.Reports, report => report.Stage == CloneStage.Spider && report.Message.StartsWith("Crawl complete"));
    }

    [Fact]
    public async Task SinglePageModeStopsAfterTheStartPage()
    {
        var project = SiteProject.FromUrl(site.StartUrl, NewWorkRoot());

        var manifest = await CrawlAsync(project, site.StartUrl, CrawlMode.SinglePage);

        // SinglePage must yield the start URL alone, even though the home page links to other
        // in-scope pages.
        Assert.Equal([site.StartUrl], manifest.Pages.Select(page => page.Url));
    }

    [Fact]
    public async Task SitemapDiscoveryKeepsItsUrlsWhenOneSitemapNeverAnswers()
    {
        // Port 0 lets the OS pick a free port; the listener is started but never accepts, so a
        // request to it connects and then waits with no answer.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var port = ((IPEndPoint)silent.LocalEndpoint).Port;
        // The index's first entry points at the silent listener and its second, relative entry at
        // /pages.xml on the test server.
        site.Override("/sitemap.xml", $"<sitemapindex><sitemap><loc>http://127.0.0.1:{port}/sitemap.xml</loc></sitemap><sitemap><loc>/pages.xml</loc></sitemap></sitemapindex>");
        site.Override("/pages.xml", "<urlset><url><loc>/site/about.html</loc></url></urlset>");
        try
        {
            // The 500 ms NavigationTimeout bounds how long the silent sitemap can stall discovery.
            var found = await new HttpSitemapUrlDiscoverer().DiscoverAsync(site.StartUrl, new CrawlerOptions { NavigationTimeout = TimeSpan.FromMilliseconds(500) });

            // Only about.html from pages.xml is expected: /site/about.html on the test server
            // equals StartUrl plus about.html.
            Assert.Equal([new Uri(site.StartUrl, "about.html")], found);
        }
        finally
        {
            // Clearing both overrides matters because the server is shared by every test in the
            // collection.
            site.Override("/sitemap.xml", null);
            site.Override("/pages.xml", null);
            silent.Stop();
        }
    }

    private sealed class CountingCookieProvider : IBrowserCookieProvider
    {
        /// <summary>
        /// A public field so Interlocked can take it by ref, since crawls may call the provider
        /// from other threads.
        /// </summary>
        public int Calls;

        public Task<IReadOnlyList<BrowserCookie>> GetCookiesAsync(Uri url, CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref Calls);
            // Returns no cookies, so only the number of calls is observed.
            return Task.FromResult<IReadOnlyList<BrowserCookie>>([]);
        }
    }

    [Fact]
    public async Task CrawlerAsksCookiesForEachFreshSessionAndFailsEveryWaiterOnceDisposed()
    {
        var cookies = new CountingCookieProvider();
        var crawler = new PlaywrightPageCrawler(cookies);
        // ReuseBrowserSession is false, so each request should start a fresh browser session.
        PageCrawlRequest Request() => new(site.StartUrl, false, new CrawlerOptions { ReuseBrowserSession = false }, null, site.StartUrl, SpiderCrawlPurpose.Page);

        await crawler.CrawlAsync(Request());
        await crawler.CrawlAsync(Request());
        // Two crawls without session reuse mean two cookie lookups, one per new session.
        Assert.Equal(2, cookies.Calls);

        // The dispose queues behind a running crawl, and two more crawls queue behind it.
        var running = crawler.CrawlAsync(Request());
        // AsTask lets the ValueTask be awaited later, after the queued crawls have been started.
        var disposing = crawler.DisposeAsync().AsTask();
        Task[] waiting = [crawler.CrawlAsync(Request()), crawler.CrawlAsync(Request())];
        await running;
        await disposing;
        foreach (var waiter in waiting)
        {
            // WaitAsync caps each wait at 30 seconds, so a waiter left pending fails with a
            // TimeoutException instead of hanging the run; every waiter must end in
            // ObjectDisposedException.
            await Assert.ThrowsAsync<ObjectDisposedException>(() => waiter.WaitAsync(TimeSpan.FromSeconds(30)));
        }
    }

    [Fact]
    public void ExplorationPlanSelectsSafeLinksAndHoldsBackAPostForm()
    {
        // No request is made to this address; the planner works only on the element list.
        var page = new Uri("https://example.com/shop/");
        ExplorationElement[] elements =
        [
            new(ExplorationElementKind.Link, "a.next") { Url = new Uri("/shop/page-2", UriKind.Relative) },
            new(ExplorationElementKind.Link, "a.out") { Url = new Uri("https://other.example/") },
            new(ExplorationElementKind.Form, "form.order") { Method = "post", Url = new Uri("/shop/order", UriKind.Relative) }
        ];

        // Under default ReplayOptions the relative link resolves against the page, the link to
        // another host is dropped, and the POST form is reported as a mutation rather than a
        // candidate.
        var plan = ExplorationPlanningPolicy.CreatePlan(page, new ReplayOptions(), elements);
        // ExplorationDepth.None must yield no candidates from the same elements.
        var none = ExplorationPlanningPolicy.CreatePlan(page, new ReplayOptions { ExplorationDepth = ExplorationDepth.None }, elements);
        // Classifies the form alone under the RiskGated policy.
        var risky = ExplorationPlanningPolicy.ClassifyMutation(elements[2], MutationPolicy.RiskGated);

        var link = Assert.Single(plan.Candidates);
        Assert.Equal(new Uri("https://example.com/shop/page-2"), link.TargetUrl);
        Assert.False(link.Mutation.IsMutation);
        var form = Assert.Single(plan.Mutations);
        // Under the defaults the form is rated Likely, Blocked and not selected; the tuple
        // compares all three at once.
        Assert.Equal((ExplorationMutationRisk.Likely, ExplorationMutationDecision.Blocked, false), (form.Risk, form.Decision, form.IsSelected));
        Assert.Empty(none.Candidates);
        Assert.Equal(ExplorationMutationDecision.RequiresRiskGate, risky.Decision);
    }
}
