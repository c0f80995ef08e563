using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;

namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Bundles one replay build: the project whose replay manifest is written, the crawl and traffic
/// manifests it is planned from, and the replay options.
/// </summary>
public sealed record ReplayBuildRequest(
    SiteProject Project,
    FileInfo CrawlManifestFile,
    FileInfo TrafficCaptureManifestFile,
    ReplayOptions Options);
