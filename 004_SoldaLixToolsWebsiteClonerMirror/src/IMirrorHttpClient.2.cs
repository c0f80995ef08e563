using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

public interface IMirrorHttpClient
{
    Task<MirrorHttpResponse> GetAsync(Uri url, CancellationToken cancellationToken = default);
}

/// <summary>
/// Pacing is split into waiting before a request and observing its response afterwards, so both
/// calls belong around each fetch.
/// </summary>
public interface IMirrorHttpRequestPacer
{
    Task WaitForRequestSlotAsync(DownloadOptions options, CancellationToken cancellationToken = default);

    void ObserveResponse(MirrorHttpResponse response);
}
