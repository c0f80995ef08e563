using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed record ExplorationMutationClassification(
    ExplorationMutationRisk Risk,
    ExplorationMutationDecision Decision,
    MutationPolicy Policy,
    string Reason)
{
    /// <summary>
    /// Any risk other than SafeNavigation counts as a mutation, even when the decision allows it.
    /// </summary>
    public bool IsMutation => Risk != ExplorationMutationRisk.SafeNavigation;

    /// <summary>
    /// SimulationOnly is NotMutation under another name, so a candidate that mutates nothing can
    /// execute, as can an allowed mutation.
    /// </summary>
    public bool CanExecute => Decision is ExplorationMutationDecision.Allowed or ExplorationMutationDecision.SimulationOnly;
}
