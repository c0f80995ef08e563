namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Describes the artifacts produced by the single-page clone pipeline.
/// </summary>
/// <param name="StartUrl">The starting URL that was cloned.</param>
/// <param name="TempWorkRoot">The execution workspace root.</param>
/// <param name="CrawlManifestFile">The saved crawl manifest.</param>
/// <param name="MirrorManifestFile">The saved download manifest.</param>
/// <param name="PackageRoot">The emitted page-package directory.</param>
/// <param name="HtmlFile">The emitted HTML file.</param>
/// <param name="AssetRoot">The emitted asset directory.</param>
public sealed record PageCloneRunResult(
    Uri StartUrl,
    DirectoryInfo TempWorkRoot,
    FileInfo CrawlManifestFile,
    FileInfo MirrorManifestFile,
    DirectoryInfo PackageRoot,
    FileInfo HtmlFile,
    DirectoryInfo AssetRoot);
