/*
 * Checks the download stage that turns a crawl into a browsable local mirror, plus the rewriters
 * and path mapping it relies on. CrawlAndMirrorAsync crawls the shared site into a fresh work root
 * and downloads from the crawl manifest; the exporting tests reuse it. The end-to-end test reads
 * mirror.v2.json back and inspects rewritten links and the stored fetch state of a failed image.
 * The others call the bootstrap policy, the charset-aware rewriters, the asset queue and
 * MirrorPathMapper directly, the bootstrap one through a page crawled from the test server.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;
using SoldaLix.Tools.WebsiteCloner.Core.Serialization;
using SoldaLix.Tools.WebsiteCloner.Mirroring;

namespace SoldaLix.Tools.WebsiteCloner.Tests;

[Collection(TestSiteCollection.Name)]
public sealed class MirroringTests(TestSiteServer site)
{
    /// <summary>
    /// Downloads with default options from the crawl's manifest file, so the mirror belongs to the
    /// same project as the crawl.
    /// </summary>
    public static async Task<MirrorManifest> CrawlAndMirrorAsync(TestSiteServer site, CrawlMode mode)
    {
        var project = SiteProject.FromUrl(site.StartUrl, CrawlingTests.NewWorkRoot());
        var crawl = await CrawlingTests.CrawlAsync(project, site.StartUrl, mode);
        return await new SiteDownloader().DownloadAsync(new DownloadRequest(project, crawl.ManifestFile, new DownloadOptions()));
    }

    [Fact]
    public async Task DownloaderMirrorsPagesAndAssetsWithLocalLinks()
    {
        var mirror = await CrawlAndMirrorAsync(site, CrawlMode.Bfs);
        string Read(string path) => File.ReadAllText(Path.Combine(mirror.MirrorRoot.FullName, path));

        var read = await ManifestJson.ReadMirrorManifestAsync(new FileInfo(Path.Combine(mirror.MirrorRoot.FullName, "mirror.v2.json")));
        // Pages map to local files; the start folder /site/ becomes site/index.html.
        Assert.Equal(["site/about.html", "site/hidden.html", "site/index.html"], read.Pages.Select(page => page.RenderedPath).Order());
        // Assets are compared without sorting, so the manifest must list them in this order.
        Assert.Equal(
            ["site/css/site.css", "site/files/guide.pdf", "site/images/bg.png", "site/images/logo.png", "site/js/app.js"],
            read.Assets.Select(asset => asset.LocalPath));
        Assert.All(read.Assets, asset => Assert.True(File.Exists(Path.Combine(mirror.MirrorRoot.FullName, asset.LocalPath))));
        var home = Read("site/index.html");
        // Links in site/index.html are relative to its folder: about.html, images/logo.png and so
        // on.
        Assert.Contains("href=\"about.html\"", home);
        Assert.Contains("src=\"images/logo.png\"", home);
        Assert.Contains("href=\"css/site.css\"", home);
        Assert.Contains("href=\"files/guide.pdf\"", home);
        // /outside.html lies outside /site/ and keeps its absolute live address.
        Assert.Contains("href=\"" + new Uri(site.BaseUrl, "/outside.html").AbsoluteUri + "\"", home);
        // The stylesheet's background reference climbs out of css/ to reach images/.
        Assert.Contains("url(\"../images/bg.png\")", Read("site/css/site.css"));

        // The image that answers 404 is recorded as failed and keeps its live address.
        var missing = new Uri(site.StartUrl, "images/missing.png");
        // Opens the fetch state stored in the mirror root; InitializeAsync runs before GetAsync.
        using var state = new MirrorFetchStateStore(mirror.MirrorRoot);
        await state.InitializeAsync();
        var failure = await state.GetAsync(missing);
        // Both nullable values are compared as one tuple, so a missing record fails as (null,
        // null).
        Assert.Equal((404, false), (failure?.StatusCode, failure?.IsSuccess));
        // about.html keeps the absolute address of the image that failed.
        Assert.Contains("src=\"" + missing.AbsoluteUri + "\"", Read("site/about.html"));
    }

    [Fact]
    public async Task ReplayBootstrapResolvesARelativeFetchAgainstThePageBaseElement()
    {
        var script = new MirrorReplayBootstrapPolicy(new MirrorReplayBootstrapOptions { Enabled = true })
            .CreateScript(new MirrorRewriteContext(new Uri("https://example.com/blog/post"), "blog/post/index.html", "text/html", IsPage: true));
        // The page's own fetch records the address it is given in the title, and the bootstrap wraps it.
        site.Override("/blog/post.html",
            "<html><head><base href=\"/docs/\"><script>window.fetch = function (url) { document.title = url; return Promise.resolve(); };</script>"
            + "<script>" + script + "</script></head><body><script>fetch(\"api/items\");</script></body></html>");
        try
        {
            var url = new Uri(site.BaseUrl, "/blog/post.html");
            // Crawled in single-page mode so only this page is rendered and saved.
            var crawl = await CrawlingTests.CrawlAsync(SiteProject.FromUrl(url, CrawlingTests.NewWorkRoot()), url, CrawlMode.SinglePage);

            var html = File.ReadAllText(Path.Combine(crawl.ManifestFile.DirectoryName!, crawl.Pages.Single().RenderedPath!));
            Assert.Contains("url=https%3A%2F%2Fexample.com%2Fdocs%2Fapi%2Fitems", html);
        }
        finally
        {
            // The override is removed because the server is shared.
            site.Override("/blog/post.html", null);
        }
    }

    [Fact]
    public async Task RewritersKeepTheCharactersOfASingleByteCharset()
    {
        // Latin-1 stores é as one byte, so decoding it as UTF-8 would not give é back.
        var latin1 = System.Text.Encoding.Latin1;
        var context = new MirrorRewriteContext(new Uri("https://example.com/"), "index.html", "text/html; charset=iso-8859-1", IsPage: true);

        // The page rewriter gets an iso-8859-1 page and must insert its bootstrap marker.
        var page = await new MirrorReplayBootstrapRewriter(new MirrorReplayBootstrapOptions { Enabled = true })
            .RewriteAsync(context, latin1.GetBytes("<html><head></head><body>café</body></html>"));
        var style = await new MirrorContentRewriter().RewriteAsync(
            context with { RelativePath = "a.css", ContentType = "text/css; charset=windows-1252", IsPage = false },
            latin1.GetBytes("p::after { content: \"é\" }"));

        Assert.Contains("soldalix-replay-bootstrap", latin1.GetString(page));
        // Decoded as Latin-1 the body still reads café, so the page keeps its declared charset.
        Assert.Contains("<body>café</body>", latin1.GetString(page));
        // The CSS output is decoded as UTF-8, so the stylesheet declared as windows-1252 is
        // expected back in UTF-8 with é intact.
        Assert.Contains("\"é\"", System.Text.Encoding.UTF8.GetString(style));
    }

    [Fact]
    public void QueueResolvesARelativeAssetAgainstTheBaseUrl()
    {
        var page = new RenderedPage(new Uri("https://example.com/"), 200, "index.html",
            [new AssetReference(new Uri("img/a.png", UriKind.Relative)), new AssetReference(new Uri("about", UriKind.Relative))]);

        // Of the two relative references, only img/a.png is queued; about is left out.
        var queue = AssetDownloadQueue.FromPages([page], baseUrl: new Uri("https://example.com/"));

        // The queued item keeps its relative original string.
        Assert.Equal(["img/a.png"], queue.Items.Select(asset => asset.Url.OriginalString));
    }

    [Fact]
    public void PathMapperGivesPagesFoldersAndOtherHostsAndQueriesTheirOwnPaths()
    {
        var site = new Uri("https://example.com/");

        // The root URL and an extensionless page URL each become index.html inside a folder.
        Assert.Equal("index.html", MirrorPathMapper.ToLocalPath(new Uri("https://example.com/"), site, true, null));
        Assert.Equal("docs/intro/index.html", MirrorPathMapper.ToLocalPath(new Uri("https://example.com/docs/intro"), site, true, null));
        // Host case and scheme do not matter for the site match, and the fragment is dropped.
        Assert.Equal("docs/a.html", MirrorPathMapper.ToLocalPath(new Uri("http://EXAMPLE.com/docs/a.html#top"), site, true, null));
        // Percent escapes are decoded, so %20 becomes a space.
        Assert.Equal("img/a b.png", MirrorPathMapper.ToLocalPath(new Uri("https://example.com/img/a%20b.png"), site, false, null));
        // Other hosts go under _external, with the port joined to the host by a dash.
        Assert.Equal("_external/cdn.example.net-8443/lib.js", MirrorPathMapper.ToLocalPath(new Uri("https://cdn.example.net:8443/lib.js"), site, false, null));
        // A query adds -q and eight hex digits to the name, and the text/css content type supplies
        // the .css extension.
        Assert.Matches("^_external/fonts.example.net/css2-q[0-9a-f]{8}\\.css$", MirrorPathMapper.ToLocalPath(new Uri("https://fonts.example.net/css2?family=A"), site, false, "text/css"));

        // Different queries give different paths, the same query gives the same path, and the
        // extension stays last.
        var first = MirrorPathMapper.ToLocalPath(new Uri("https://example.com/a.css?v=1"), site, false, null);
        var second = MirrorPathMapper.ToLocalPath(new Uri("https://example.com/a.css?v=2"), site, false, null);
        Assert.NotEqual(first, second);
        Assert.Equal(first, MirrorPathMapper.ToLocalPath(new Uri("https://example.com/a.css?v=1"), site, false, null));
        Assert.EndsWith(".css", first);
        // A decoded slash and question mark become underscores, so they create no folder or query.
        Assert.Equal("img/a_b_.png", MirrorPathMapper.ToLocalPath(new Uri("https://example.com/img/a%2Fb%3F.png"), site, false, null));

        // Backslashes, ./, doubled slashes and b/.. are all normalized away.
        Assert.Equal("a/c.css", MirrorPathMapper.NormalizeRelativePath(@".\a//b/../c.css"));
    }
}
