using SoldaLix.Tools.WebsiteCloner.BrowserCookies;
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

/// <summary>
/// A result returned by a mirror content client.
/// </summary>
/// <param name="Content">The raw content bytes.</param>
/// <param name="ContentType">The content type, when known.</param>
/// <param name="StatusCode">The HTTP status code.</param>
/// <param name="FromHarCache">Whether the response was satisfied from a HAR cache.</param>
/// <param name="ETag">The response <c>ETag</c> header value, when provided.</param>
/// <param name="LastModified">The response <c>Last-Modified</c> header value, when provided.</param>
/// <param name="RetryAfter">The delay requested by the response <c>Retry-After</c> header, when provided.</param>
public sealed record MirrorHttpResponse(
    byte[] Content,
    string? ContentType,
    int StatusCode = 200,
    bool FromHarCache = false,
    string? ETag = null,
    string? LastModified = null,
    TimeSpan? RetryAfter = null);

/// <summary>
/// Represents the HTTP transport used for mirroring.
/// </summary>
public sealed class HttpMirrorHttpClient : IMirrorHttpClient, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly bool _disposeClient;
    private readonly IBrowserCookieProvider _browserCookieProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="HttpMirrorHttpClient"/> class.
    /// </summary>
    /// <param name="httpClient">The shared HTTP client.</param>
    /// <param name="disposeClient">Whether this adapter should dispose the shared client.</param>
    /// <param name="browserCookieProvider">The provider used to build a host-scoped <c>Cookie</c> header.</param>
    public HttpMirrorHttpClient(
        HttpClient httpClient,
        bool disposeClient = false,
        IBrowserCookieProvider? browserCookieProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _disposeClient = disposeClient;
        _browserCookieProvider = browserCookieProvider ?? EmptyBrowserCookieProvider.Instance;
    }

    /// <summary>
    /// Fetches content for a URL.
    /// </summary>
    /// <param name="url">The URL to fetch.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public async Task<MirrorHttpResponse> GetAsync(Uri url, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(url);

        // File URLs are read straight from disk with no cookies and no headers; they are always
        // reported as status 200 with no content type, and a missing file throws instead of
        // returning a status.
        if (url.IsFile)
        {
            var bytes = await File.ReadAllBytesAsync(url.LocalPath, cancellationToken).ConfigureAwait(false);
            return new MirrorHttpResponse(bytes, null, 200, false);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Cookies are looked up per URL, so each request carries only what the provider returns
        // for that address.
        var cookie = BrowserCookieHeaderFormatter.Format(
            await _browserCookieProvider.GetCookiesAsync(url, cancellationToken).ConfigureAwait(false));
        // The header is added only when the formatted value has text, so an empty cookie set sends
        // no Cookie header.
        if (!string.IsNullOrWhiteSpace(cookie))
        {
            request.Headers.Add("Cookie", cookie);
        }

        // Non-success statuses do not throw here; the status code is returned for the caller to
        // judge.
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var content = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        var contentType = response.Content.Headers.ContentType?.MediaType;
        return new MirrorHttpResponse(
            content,
            contentType,
            (int)response.StatusCode,
            false,
            response.Headers.ETag?.Tag,
            response.Content.Headers.LastModified?.ToString("R"),
            MirrorHttpRetryAfterParser.Parse(response.Headers.RetryAfter));
    }

    public void Dispose()
    {
        // The client is disposed only when this adapter was given ownership; a shared client is
        // left open.
        if (_disposeClient)
        {
            _httpClient.Dispose();
        }
    }
}
