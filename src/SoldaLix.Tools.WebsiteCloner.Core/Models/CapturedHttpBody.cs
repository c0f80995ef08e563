/*
 * Describes a captured HTTP body by a hash string and length, optionally with a relative path.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record CapturedHttpBody(
    string Sha256Hash,
    long Length,
    string? RelativePath = null);
