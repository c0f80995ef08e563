namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Represents detected clone patterns.
/// </summary>
/// <param name="Id">The value for ID.</param>
/// <param name="Label">The value for label.</param>
/// <param name="Category">The value for category.</param>
/// <param name="Triggers">The value for triggers.</param>
/// <param name="Priority">The value for priority. The default is <c>0</c>.</param>
/// <param name="Capabilities">The value for capabilities. The default is an empty read-only list.</param>
public sealed record ClonePatternDescriptor
(
    string Id,
    string Label,
    ClonePatternCategory Category,
    IReadOnlyList<string> Triggers
)
{
    /// <summary>
    /// Gets the value for ID.
    /// </summary>
    /// <value>The current <see cref="Id"/> value.</value>
    public string Id { get; init; } = Id;

    /// <summary>
    /// Gets the value for label.
    /// </summary>
    /// <value>The current <see cref="Label"/> value.</value>
    public string Label { get; init; } = Label;

    /// <summary>
    /// Gets the value for category.
    /// </summary>
    /// <value>The current <see cref="Category"/> value.</value>
    public ClonePatternCategory Category { get; init; } = Category;

    /// <summary>
    /// Gets the value for triggers.
    /// </summary>
    /// <value>The current <see cref="Triggers"/> value.</value>
    public IReadOnlyList<string> Triggers { get; init; } = Triggers;

    /// <summary>
    /// Gets the value for priority.
    /// </summary>
    /// <value>The current <see cref="Priority"/> value. The default value is <c>0</c>.</value>
    public int Priority { get; init; }

    /// <summary>
    /// Gets the value for capabilities.
    /// </summary>
    /// <value>The current <see cref="Capabilities"/> value. The default value is an empty read-only list.</value>
    public IReadOnlyList<ClonePatternCapability> Capabilities { get; init; } = [];

}
