/*
 * Enums that classify exploration steps, element types, mutation decisions and risk levels;
 * SimulationOnly equals NotMutation and SafeNavigation equals None, so each pair compares as
 * equal.
 */
namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public enum ExplorationActionKind
{
    Navigate,
    Click,
    SubmitForm
}

public enum ExplorationElementKind
{
    Link,
    RouterAnchor,
    Control,
    Form
}

public enum ExplorationMutationDecision
{
    NotMutation,
    SimulationOnly = NotMutation,
    Allowed,
    RequiresRiskGate,
    Blocked
}

public enum ExplorationMutationRisk
{
    None,
    SafeNavigation = None,
    Possible,
    Likely
}
