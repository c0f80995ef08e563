namespace SoldaLix.Tools.WebsiteCloner.Maui;

/// <summary>
/// Determines whether a single page or a whole website is cloned.
/// </summary>
public enum CloneMode
{
    /// <summary>
    /// The explicit values keep each mode stable if it is stored as a number.
    /// </summary>
    Page = 0,
    SinglePage = Page,
    Website = 1,
    HugoStaticWebsite = Website,
}
