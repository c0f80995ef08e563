/*
 * Records a request's method, URL and headers; kind, body and flags are optional and keep their
 * defaults unless set.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record CapturedHttpRequest(
    string Method,
    Uri Url,
    IReadOnlyDictionary<string, string> Headers)
{
    public HttpExchangeKind Kind { get; init; }

    public CapturedHttpBody? Body { get; init; }

    public bool IsNavigation { get; init; }

    public bool IsMutation { get; init; }
}
