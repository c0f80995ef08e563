namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Describes one static asset captured from a rendered page.
/// </summary>
/// <param name="Url">The original asset URL.</param>
/// <param name="ContentType">The media type reported by the browser.</param>
/// <param name="IntegrityHash">The integrity digest, when one is available.</param>
/// <param name="LocalPath">The captured file path, when available.</param>
public sealed record AssetReference( Uri Url, string? ContentType = null, string? IntegrityHash = null, string? LocalPath = null );
