/*
 * Checks the two exporters that turn a finished mirror into output: a Hugo site and a single saved
 * page beside its files folder. Both start from MirroringTests.CrawlAndMirrorAsync, so every test
 * first runs a real crawl and download against the shared test site. The Hugo test lists the
 * written tree, checks that page links become root routes, calls the static link rewriter directly
 * on a sample anchor, and confirms that an export into the project folder itself is refused
 * without touching the mirror. The page-package test checks file names, rewritten references and
 * the file count.
 */
using System.Text.Json;
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;
using SoldaLix.Tools.WebsiteCloner.Exporting;

namespace SoldaLix.Tools.WebsiteCloner.Tests;

[Collection(TestSiteCollection.Name)]
public sealed class ExportingTests(TestSiteServer site)
{
    [Fact]
    public async Task HugoExporterWritesTheSiteWithPagesAssetsAndRoutes()
    {
        var mirror = await MirroringTests.CrawlAndMirrorAsync(site, CrawlMode.Bfs);
        // Rebuilds the project on the folder three levels above the mirror root, which the test
        // takes to be the work root the mirror was created in.
        var project = SiteProject.FromUrl(site.StartUrl, mirror.MirrorRoot.Parent!.Parent!.Parent!);
        var destination = new DirectoryInfo(Path.Combine(project.ProjectRoot.FullName, "hugo-out"));
        var exporter = new HugoExporter();

        var manifest = await exporter.ExportAsync(new HugoExportRequest(project, mirror.MirrorRoot, destination, new HugoExportOptions()));

        // Relative paths with backslashes turned into slashes, then sorted, so the same expected
        // strings hold on Windows and Unix.
        string[] files = [.. Directory.EnumerateFiles(destination.FullName, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(destination.FullName, file).Replace('\\', '/')).Order()];
        Assert.Contains("hugo.toml", files);
        Assert.Contains("layouts/_default/baseof.html", files);
        Assert.Contains("hugo-export-manifest.v2.json", files);
        // Eight static files: the three pages plus five assets, each under its site path.
        Assert.Equal(
            ["static/site/about.html", "static/site/css/site.css", "static/site/files/guide.pdf", "static/site/hidden.html",
             "static/site/images/bg.png", "static/site/images/logo.png", "static/site/index.html", "static/site/js/app.js"],
            files.Where(file => file.StartsWith("static/")));
        var home = File.ReadAllText(Path.Combine(destination.FullName, "static/site/index.html"));
        // The home page's link to about.html becomes a root route starting with /site/.
        Assert.Contains("href=\"/site/about.html\"", home);
        Assert.Contains("href=\"/site/\"", File.ReadAllText(Path.Combine(destination.FullName, "static/site/about.html")));
        // A root-relative link to a folder's index page takes the folder's route on every platform.
        Assert.Equal("<a href=\"/docs/?p=1\">", HugoStaticHtmlRewriter.RewriteKnownPageLinks(
            "<a href=\"/docs/index.html?p=1\">", new Uri("http://localhost:1313/"), ["docs/index.html"], "index.html"));
        // Three pages in the returned manifest, and eight entries under assets in the written
        // JSON, the same count as the static files.
        Assert.Equal(3, manifest.Pages.Count);
        using var json = JsonDocument.Parse(File.ReadAllText(manifest.ManifestFile.FullName));
        Assert.Equal(8, json.RootElement.GetProperty("assets").GetArrayLength());

        // Exporting straight into ProjectRoot must throw InvalidOperationException, and the next
        // line checks the mirror's home page still exists after the refusal.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            exporter.ExportAsync(new HugoExportRequest(project, mirror.MirrorRoot, project.ProjectRoot, new HugoExportOptions())));
        Assert.True(File.Exists(Path.Combine(mirror.MirrorRoot.FullName, "site/index.html")));
    }

    [Fact]
    public async Task PagePackageExporterWritesTheHtmlBesideItsFilesFolder()
    {
        var mirror = await MirroringTests.CrawlAndMirrorAsync(site, CrawlMode.SinglePage);
        var destination = CrawlingTests.NewWorkRoot();

        // Built from the manifest file of a single-page mirror.
        var package = await new PagePackageExporter().ExportAsync(new PagePackageExportRequest(mirror.ManifestFile, destination, new PagePackageExportOptions()));

        // The package takes the page's name, site.html, with its assets in a sibling site_files
        // folder.
        Assert.Equal(Path.Combine(destination.FullName, "site.html"), package.HtmlFile.FullName);
        Assert.Equal(Path.Combine(destination.FullName, "site_files"), package.AssetRoot.FullName);
        var html = File.ReadAllText(package.HtmlFile.FullName);
        Assert.Contains("src=\"site_files/site/images/logo.png\"", html);
        Assert.Contains("href=\"site_files/site/css/site.css\"", html);
        // about.html is not in a single-page mirror, so its link keeps the live absolute address.
        Assert.Contains("href=\"" + new Uri(site.StartUrl, "about.html").AbsoluteUri + "\"", html);
        Assert.True(File.Exists(Path.Combine(package.AssetRoot.FullName, "site/images/bg.png")));
        // CSS inside the files folder keeps a path relative to itself, not one prefixed with
        // site_files.
        Assert.Contains("url(\"../images/bg.png\")", File.ReadAllText(Path.Combine(package.AssetRoot.FullName, "site/css/site.css")));
        // Files holds the HTML file plus every file under AssetRoot, hence the minus one.
        Assert.Equal(package.Files.Count - 1, Directory.EnumerateFiles(package.AssetRoot.FullName, "*", SearchOption.AllDirectories).Count());
    }
}
