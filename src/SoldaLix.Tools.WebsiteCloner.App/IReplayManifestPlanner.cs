using System.Threading;
using System.Threading.Tasks;
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Builds replay manifests from crawl and download artifacts.
/// </summary>
public interface IReplayManifestPlanner
{
    /// <summary>
    /// Builds a replay manifest from the supplied request.
    /// </summary>
    /// <param name="request">The replay build request.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The built replay manifest.</returns>
    Task<ReplayManifest> BuildAsync(
        ReplayBuildRequest request,
        CancellationToken cancellationToken = default);
}
