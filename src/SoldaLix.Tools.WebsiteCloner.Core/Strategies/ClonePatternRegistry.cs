/*
 * Holds clone patterns sorted by descending priority, then ordinal Id, and picks the ones that
 * match a page. Select calls every pattern's Match on the evidence and keeps the supported results
 * in that same order. It then reduces their app kinds to one through a fixed precedence and
 * decides whether replay is recommended.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

/// <summary>
/// Selects matching clone patterns without instantiating site-specific services.
/// </summary>
public sealed class ClonePatternRegistry
{
    /// <summary>
    /// Earlier entries win: if both API-backed and single-page patterns match, the kind is
    /// ApiBackedApplication. ResolveAppKind returns only kinds in this list, or Unknown.
    /// </summary>
    private static readonly CloneAppKind[] AppKindPrecedence =
    [
        CloneAppKind.RealtimeApplication,
        CloneAppKind.ApiBackedApplication,
        CloneAppKind.SinglePageApplication,
        CloneAppKind.HydratedServerRendered,
        CloneAppKind.ServerRendered,
        CloneAppKind.StaticSite
    ];

    private readonly IReadOnlyList<IClonePattern> _patterns;

    public ClonePatternRegistry(IEnumerable<IClonePattern> patterns)
    {
        ArgumentNullException.ThrowIfNull(patterns);
        // The stable sort makes Patterns and Select order independent of input order, with Id
        // breaking priority ties.
        _patterns = patterns
            .OrderByDescending(pattern => pattern.Descriptor.Priority)
            .ThenBy(pattern => pattern.Descriptor.Id, StringComparer.Ordinal)
            .ToArray();

        // Empty input is rejected, so every registry has at least one pattern to run.
        if (_patterns.Count == 0)
        {
            throw new ArgumentException("At least one clone pattern is required.", nameof(patterns));
        }
    }

    public IReadOnlyList<IClonePattern> Patterns => _patterns;

    public static ClonePatternRegistry CreateDefault()
    {
        return new ClonePatternRegistry(BuiltInClonePatterns.All);
    }

    public ClonePatternSelection Select(SiteProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        return Select(CloneEvidenceFactory.FromProbe(probe));
    }

    public ClonePatternSelection Select(CloneEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        // Every pattern's Match is called once per Select, and the supported results come out in
        // priority-then-Id order.
        var supportedPatterns = _patterns
            .Select(pattern => new
            {
                Pattern = pattern,
                Match = pattern.Match(evidence)
            })
            .Where(result => result.Match.Supported)
            .OrderByDescending(result => result.Pattern.Descriptor.Priority)
            .ThenBy(result => result.Pattern.Descriptor.Id, StringComparer.Ordinal)
            .ToArray();

        var selectedPatterns = supportedPatterns
            .Select(result => new SelectedClonePattern(result.Pattern.Descriptor, result.Match))
            .ToArray();

        var appKind = ResolveAppKind(supportedPatterns.Select(result => result.Pattern.AppKind));
        var replayRecommended = IsReplayRecommended(appKind, selectedPatterns);

        return new ClonePatternSelection(evidence, appKind, selectedPatterns, replayRecommended);
    }

    private static CloneAppKind ResolveAppKind(IEnumerable<CloneAppKind> appKinds)
    {
        // Unknown is dropped before the lookup, so with no supported patterns, or only Unknown
        // kinds, the result is Unknown.
        var kinds = appKinds.Where(appKind => appKind != CloneAppKind.Unknown).ToHashSet();
        foreach (var preferred in AppKindPrecedence)
        {
            if (kinds.Contains(preferred))
            {
                return preferred;
            }
        }

        return CloneAppKind.Unknown;
    }

    private static bool IsReplayRecommended(
        CloneAppKind appKind,
        IReadOnlyList<SelectedClonePattern> selectedPatterns)
    {
        // Example: a ServerRendered kind still gets replay recommended if any selected descriptor
        // lists Replay or Emulate; with no supported patterns the result is false.
        if (appKind is CloneAppKind.ApiBackedApplication
            or CloneAppKind.SinglePageApplication
            or CloneAppKind.RealtimeApplication)
        {
            return true;
        }

        return selectedPatterns.Any(pattern =>
            pattern.Descriptor.Capabilities.Contains(ClonePatternCapability.Replay)
            || pattern.Descriptor.Capabilities.Contains(ClonePatternCapability.Emulate));
    }
}
