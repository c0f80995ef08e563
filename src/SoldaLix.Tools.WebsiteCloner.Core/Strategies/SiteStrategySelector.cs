/*
 * Picks the site strategy for a crawl from a probe of the start URL. The constructor sorts the
 * strategies once. Select first honours an explicitly configured id, then asks each strategy in
 * sorted order whether it supports the probe.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

/// <summary>
/// Chooses a first-class site strategy from startup evidence, with optional explicit override.
/// </summary>
public sealed record SiteStrategySelection(
    ISiteStrategy Strategy,
    SiteStrategyMatch Match,
    bool WasConfigured);

public sealed class SiteStrategySelector
{
    private readonly IReadOnlyList<ISiteStrategy> _strategies;

    public SiteStrategySelector(IEnumerable<ISiteStrategy> strategies)
    {
        ArgumentNullException.ThrowIfNull(strategies);

        // Higher Priority comes first, and equal priorities are ordered by Id with ordinal
        // comparison so the sequence is deterministic. ToArray enumerates the source once, so
        // later changes to it do not affect selection.
        _strategies = strategies
            .OrderByDescending(strategy => strategy.Priority)
            .ThenBy(strategy => strategy.Id, StringComparer.Ordinal)
            .ToArray();

        if (_strategies.Count == 0)
        {
            throw new ArgumentException("At least one site strategy is required.", nameof(strategies));
        }
    }

    public IReadOnlyList<ISiteStrategy> Strategies => _strategies;

    public static SiteStrategySelector CreateDefault()
    {
        return new SiteStrategySelector(BuiltInSiteStrategies.All);
    }

    public SiteStrategySelection Select(SiteProbe probe, string? configuredStrategyId = null)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // A null or blank id skips the override; otherwise the id is trimmed and compared ignoring
        // case. An id that matches no strategy falls through to detection without an error.
        string configuredId = (configuredStrategyId ?? string.Empty).Trim();
        if (configuredId.Length > 0)
        {
            var configured = _strategies.FirstOrDefault(strategy =>
                string.Equals(strategy.Id, configuredId, StringComparison.OrdinalIgnoreCase));
            if (configured is not null)
            {
                return new SiteStrategySelection(
                    configured,
                    new SiteStrategyMatch(true, 100, "configured strategy"),
                    true);
            }
        }

        // The first supporting strategy in priority order wins, even if a later one would report
        // higher confidence.
        foreach (ISiteStrategy strategy in _strategies)
        {
            SiteStrategyMatch match = strategy.Supports(probe);
            if (match.Supported)
            {
                return new SiteStrategySelection(strategy, match, false);
            }
        }

        throw new InvalidOperationException("No site strategy matched and no fallback strategy is registered.");
    }
}
