using SoldaLix.Tools.WebsiteCloner.Core.Projects;

namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Bundles one download: the project whose crawl is mirrored, the crawl manifest to read, and the
/// download options.
/// </summary>
public sealed record DownloadRequest(
    SiteProject Project,
    FileInfo CrawlManifestFile,
    DownloadOptions Options);
