/*
 * Bundles the evidence, app kind and chosen patterns with a replay recommendation.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record ClonePatternSelection(
    CloneEvidence Evidence,
    CloneAppKind AppKind,
    IReadOnlyList<SelectedClonePattern> Patterns,
    bool ReplayRecommended)
{
    /// <summary>
    /// The first entry counts as primary, so list order matters; an empty list gives null.
    /// </summary>
    public SelectedClonePattern? PrimaryPattern => Patterns.Count == 0 ? null : Patterns[0];
}
