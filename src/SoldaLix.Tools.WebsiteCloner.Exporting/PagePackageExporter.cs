/*
 * Builds a standalone copy of one mirrored page. It reads the mirror manifest, copies every mirror
 * asset into the package's asset folder, and rewrites the page's HTML so its asset references
 * point at those copies. The asset copies must be made first, because their keys form the map the
 * rewriter uses. Progress is reported in units of files, with the page counted as one more than
 * the asset count. The result lists the page first and then the assets.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;
using SoldaLix.Tools.WebsiteCloner.Core.Serialization;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;
using SoldaLix.Tools.WebsiteCloner.Mirroring;

namespace SoldaLix.Tools.WebsiteCloner.Exporting;

/// <summary>
/// Packages the mirror's page as &lt;name&gt;.html beside &lt;name&gt;_files, which holds the page's
/// assets in their mirror layout, so references between assets keep working.
/// </summary>
public sealed class PagePackageExporter : IPagePackageExporter
{
    private readonly Action<string>? _log;
    private readonly IProgress<CloneProgress>? _progress;

    public PagePackageExporter(Action<string>? log = null, IProgress<CloneProgress>? progress = null)
    {
        _log = log;
        _progress = progress;
    }

    public async Task<PagePackageExportResult> ExportAsync(PagePackageExportRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var mirror = await ManifestJson.ReadMirrorManifestAsync(request.MirrorManifestFile, cancellationToken).ConfigureAwait(false);
        // The first page with a rendered file is packaged. When no page has one, the export throws
        // before anything is written.
        var page = mirror.Pages.FirstOrDefault(page => page.RenderedPath is not null)
                   ?? throw new InvalidOperationException("The mirror holds no page to package.");
        var name = PackageName(page.Url);
        // The asset folder name is the page name plus the options' suffix, so two pages with
        // different names get different asset folders.
        var assetFolder = name + request.Options.AssetFolderSuffix;
        var packageRoot = request.DestinationRoot;
        var assetRoot = new DirectoryInfo(Path.Combine(packageRoot.FullName, assetFolder));
        packageRoot.Create();
        // The total is the asset count plus 1 for the page. For example, 3 assets give a total of
        // 4, and the final report reads 4 of 4.
        _progress?.Report(new CloneProgress(CloneStage.WriteArtifacts, 0, mirror.Assets.Count + 1, "Packaging " + name));

        // Assets are keyed by the file URL of their mirror copy, which is how the page's relative
        // references resolve when the page is read from the mirror.
        var files = new List<ExportedFile>();
        var packagedAssets = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var asset in mirror.Assets)
        {
            var source = Path.Combine(mirror.MirrorRoot.FullName, asset.LocalPath);
            // Joining with "/" keeps the asset's mirror layout inside the asset folder, so the
            // relative path can also serve as a link target from the HTML file.
            var relativePath = assetFolder + "/" + asset.LocalPath;
            var target = new FileInfo(Path.Combine(packageRoot.FullName, relativePath));
            target.Directory!.Create();
            File.Copy(source, target.FullName, overwrite: true);
            files.Add(new ExportedFile(relativePath, "asset", target.Length));
            // A later asset with the same canonical key overwrites the earlier entry.
            packagedAssets[AssetDownloadQueue.CanonicalKey(new Uri(source))] = relativePath;
        }

        var pageSource = Path.Combine(mirror.MirrorRoot.FullName, page.RenderedPath!);
        var htmlFile = new FileInfo(Path.Combine(packageRoot.FullName, name + ".html"));
        // The known page paths are empty, so the only local paths the rewriter is given are the
        // packaged assets.
        var context = new MirrorRewriteContext(
            new Uri(pageSource),
            htmlFile.Name,
            "text/html",
            IsPage: true,
            KnownLocalPaths: new HashSet<string>(StringComparer.Ordinal),
            KnownAssetLocalPaths: packagedAssets);
        var html = await new MirrorContentRewriter()
            .RewriteAsync(context, await File.ReadAllBytesAsync(pageSource, cancellationToken).ConfigureAwait(false), cancellationToken)
            .ConfigureAwait(false);
        await File.WriteAllBytesAsync(htmlFile.FullName, html, cancellationToken).ConfigureAwait(false);
        // The page is inserted at index 0 so the file list starts with the page, even though it is
        // written after the assets.
        files.Insert(0, new ExportedFile(htmlFile.Name, "page", html.LongLength));
        _log?.Invoke($"page package written: {htmlFile.FullName} assets={mirror.Assets.Count}");
        _progress?.Report(new CloneProgress(CloneStage.WriteArtifacts, files.Count, files.Count, "Packaged " + htmlFile.Name));

        return new PagePackageExportResult(page.Url, packageRoot, htmlFile, assetRoot, files);
    }

    /// <summary>
    /// The URL's last path segment without its extension, such as "about" for /about.html, or the
    /// host's slug for the site's root page.
    /// </summary>
    private static string PackageName(Uri url)
    {
        // The trailing slash is trimmed first so that /docs/ gives "docs". The segment is
        // unescaped before its extension is removed, so /about.html gives "about".
        var segment = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(url.AbsolutePath.TrimEnd('/')));
        var invalid = Path.GetInvalidFileNameChars();
        // Backslash and colon are replaced explicitly because the platform's list of invalid file
        // name characters may not contain them, as on Linux. For example, "a:b" becomes "a_b".
        var name = string.Concat(segment.Select(character => invalid.Contains(character) || character is '\\' or ':' ? '_' : character));
        // The root page, whose path trims to empty, falls back to the URL's slug, and so does a
        // name that is only whitespace.
        return string.IsNullOrWhiteSpace(name) ? SiteProject.SlugFromUrl(url) : name;
    }
}
