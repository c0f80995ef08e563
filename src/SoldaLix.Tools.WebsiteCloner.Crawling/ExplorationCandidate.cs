/*
 * Describes an element that exploration could act on, together with its mutation verdict. Target
 * URL, method and priority are optional init-only values, and priority defaults to zero.
 */
using System;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed record ExplorationCandidate(
    ExplorationElementKind Kind,
    ExplorationActionKind ActionKind,
    string Selector,
    string StableKey,
    ExplorationMutationClassification Mutation)
{
    public Uri? TargetUrl { get; init; }
    public string? Method { get; init; }
    public int Priority { get; init; }
}
