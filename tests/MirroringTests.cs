using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;
using SoldaLix.Tools.WebsiteCloner.Core.Serialization;
using SoldaLix.Tools.WebsiteCloner.Mirroring;

namespace SoldaLix.Tools.WebsiteCloner.Tests;

[Collection(TestSiteCollection.Name)]
public sealed class MirroringTests(TestSiteServer site)
{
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
        Assert.Equal(["site/about.html", "site/hidden.html", "site/index.html"], read.Pages.Select(page => page.RenderedPath).Order());
        Assert.Equal(
            ["site/css/site.css", "site/files/guide.pdf", "site/images/bg.png", "site/images/logo.png", "site/js/app.js"],
            read.Assets.Select(asset => asset.LocalPath));
        Assert.All(read.Assets, asset => Assert.True(File.Exists(Path.Combine(mirror.MirrorRoot.FullName, asset.LocalPath))));
        var home = Read("site/index.html");
        Assert.Contains("href=\"about.html\"", home);
        Assert.Contains("src=\"images/logo.png\"", home);
        Assert.Contains("href=\"css/site.css\"", home);
        Assert.Contains("href=\"files/guide.pdf\"", home);
        Assert.Contains("href=\"" + new Uri(site.BaseUrl, "/outside.html").AbsoluteUri + "\"", home);
        Assert.Contains("url(\"../images/bg.png\")", Read("site/css/site.css"));

        // The image that answers 404 is recorded as failed and keeps its live address.
        var missing = new Uri(site.StartUrl, "images/missing.png");
        using var state = new MirrorFetchStateStore(mirror.MirrorRoot);
        await state.InitializeAsync();
        var failure = await state.GetAsync(missing);
        Assert.Equal((404, false), (failure?.StatusCode, failure?.IsSuccess));
        Assert.Contains("src=\"" + missing.AbsoluteUri + "\"", Read("site/about.html"));
    }

    [Fact]
    public void PathMapperGivesPagesFoldersAndOtherHostsAndQueriesTheirOwnPaths()
    {
        var site = new Uri("https://example.com/");

        Assert.Equal("index.html", MirrorPathMapper.ToLocalPath(new Uri("https://example.com/"), site, true, null));
        Assert.Equal("docs/intro/index.html", MirrorPathMapper.ToLocalPath(new Uri("https://example.com/docs/intro"), site, true, null));
        Assert.Equal("docs/a.html", MirrorPathMapper.ToLocalPath(new Uri("http://EXAMPLE.com/docs/a.html#top"), site, true, null));
        Assert.Equal("img/a b.png", MirrorPathMapper.ToLocalPath(new Uri("https://example.com/img/a%20b.png"), site, false, null));
        Assert.Equal("_external/cdn.example.net-8443/lib.js", MirrorPathMapper.ToLocalPath(new Uri("https://cdn.example.net:8443/lib.js"), site, false, null));
        Assert.Matches("^_external/fonts.example.net/css2-q[0-9a-f]{8}\\.css$", MirrorPathMapper.ToLocalPath(new Uri("https://fonts.example.net/css2?family=A"), site, false, "text/css"));

        var first = MirrorPathMapper.ToLocalPath(new Uri("https://example.com/a.css?v=1"), site, false, null);
        var second = MirrorPathMapper.ToLocalPath(new Uri("https://example.com/a.css?v=2"), site, false, null);
        Assert.NotEqual(first, second);
        Assert.Equal(first, MirrorPathMapper.ToLocalPath(new Uri("https://example.com/a.css?v=1"), site, false, null));
        Assert.EndsWith(".css", first);
        Assert.Equal("img/a_b_.png", MirrorPathMapper.ToLocalPath(new Uri("https://example.com/img/a%2Fb%3F.png"), site, false, null));

        Assert.Equal("a/c.css", MirrorPathMapper.NormalizeRelativePath(@".\a//b/../c.css"));
    }
}
