/*
 * Logs one candidate's mutation verdict under its key. Unlike the candidate, Selector may be null,
 * and IsSelected stays false unless it is set.
 */
using System;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed record ExplorationMutationRecord(
    string CandidateKey,
    ExplorationElementKind Kind,
    string? Selector,
    ExplorationMutationRisk Risk,
    ExplorationMutationDecision Decision,
    string Reason)
{
    public Uri? TargetUrl { get; init; }
    public string? Method { get; init; }
    public bool IsSelected { get; init; }
}
