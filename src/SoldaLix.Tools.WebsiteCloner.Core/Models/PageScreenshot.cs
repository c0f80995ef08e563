namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Describes one image captured during page rendering.
/// </summary>
/// <param name="ViewportName">The viewport profile name.</param>
/// <param name="Width">The screenshot width in CSS pixels.</param>
/// <param name="Height">The screenshot height in CSS pixels.</param>
/// <param name="FullPage">Whether the screenshot captured the complete scrollable page.</param>
/// <param name="Path">The captured image file path.</param>
/// <param name="Sha256Hash">The SHA-256 digest of the captured image bytes.</param>
public sealed record PageScreenshot( string ViewportName, int Width, int Height, bool FullPage, string Path, string Sha256Hash );
