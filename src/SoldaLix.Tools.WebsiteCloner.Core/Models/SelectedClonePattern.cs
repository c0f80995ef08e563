/*
 * Pairs a pattern descriptor with the match result obtained for it.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record SelectedClonePattern(
    ClonePatternDescriptor Descriptor,
    ClonePatternMatch Match);
