/*
 * Describes one element found while exploring a page, located by its selector.
 */
namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed record ExplorationElement(ExplorationElementKind Kind, string Selector)
{
    public Uri? Url { get; init; }

    public string? Text { get; init; }

    public string? Role { get; init; }

    public string? TagName { get; init; }

    public string? Type { get; init; }

    public string? Method { get; init; }

    /// <summary>
    /// Elements count as visible and enabled unless set otherwise.
    /// </summary>
    public bool IsVisible { get; init; } = true;

    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// The default attribute map matches names ignoring case.
    /// </summary>
    public IReadOnlyDictionary<string, string> Attributes { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
