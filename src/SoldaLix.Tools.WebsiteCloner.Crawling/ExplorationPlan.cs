/*
 * Bundles the candidates with their mutation records as two read-only lists.
 */
using System.Collections.Generic;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed record ExplorationPlan(
    IReadOnlyList<ExplorationCandidate> Candidates,
    IReadOnlyList<ExplorationMutationRecord> Mutations);
