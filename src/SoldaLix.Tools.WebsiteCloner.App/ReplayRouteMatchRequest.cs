/*
 * Describes a request to match: method, URL and an optional body hash.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed record ReplayRouteMatchRequest(
    string Method,
    Uri Url)
{
    public string? BodySha256Hash { get; init; }
}
