namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Captures previously observed fetch metadata for a mirrored URL.
/// </summary>
/// <param name="Url">The requested URL.</param>
/// <param name="LocalPath">The mirrored output path.</param>
/// <param name="StatusCode">The last observed status code.</param>
/// <param name="ContentType">The last observed content type.</param>
/// <param name="ContentHash">The content hash for successful responses.</param>
/// <param name="ContentLength">The response size in bytes.</param>
/// <param name="ETag">The last observed response <c>ETag</c> header value.</param>
/// <param name="LastModified">The last observed response <c>Last-Modified</c> header value.</param>
/// <param name="FetchedAtUtc">The time the fetch completed.</param>
/// <param name="FailureMessage">The last observed failure reason, when the fetch did not succeed.</param>
public sealed record MirrorFetchState(
    Uri Url,
    string LocalPath,
    int? StatusCode,
    string? ContentType,
    string? ContentHash,
    long? ContentLength,
    string? ETag,
    string? LastModified,
    DateTimeOffset FetchedAtUtc,
    string? FailureMessage)
{
    /// <summary>
    /// Gets a value indicating whether this state represents a successful previous fetch.
    /// </summary>
    public bool IsSuccess => StatusCode is >= 200 and < 300 && string.IsNullOrWhiteSpace(FailureMessage);
}
