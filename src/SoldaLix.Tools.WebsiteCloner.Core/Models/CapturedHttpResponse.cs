/*
 * Records a response's status and headers; content type, body and cache flag are optional init
 * properties.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record CapturedHttpResponse(
    int StatusCode,
    IReadOnlyDictionary<string, string> Headers)
{
    public string? ContentType { get; init; }

    public CapturedHttpBody? Body { get; init; }

    public bool FromCache { get; init; }
}
