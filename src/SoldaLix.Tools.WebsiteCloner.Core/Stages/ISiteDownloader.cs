using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Stages;

/// <summary>
/// The download stage: turns a crawl into a mirror of its pages and assets, links rewritten to the
/// local copies, and writes the mirror manifest.
/// </summary>
public interface ISiteDownloader
{
    Task<MirrorManifest> DownloadAsync(DownloadRequest request, CancellationToken cancellationToken = default);
}
