using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

/// <summary>
/// Adapts a clone pattern as a site strategy while delegating detection to
/// its clone pattern descriptor and match.
/// </summary>
public abstract class ClonePatternSiteStrategy : ISiteStrategyWithSettings, IClonePattern
{
    public string Id => Descriptor.Id;
    public string Label => Descriptor.Label;
    public string Name => Label;
    public int Priority => Descriptor.Priority;
    public abstract ClonePatternDescriptor Descriptor { get; }
    public abstract CloneAppKind AppKind { get; }
    public abstract SiteStrategySettings Settings { get; }

    /// <summary>
    /// Evidence is rebuilt from the probe on every call, so repeated calls repeat the HTML scan.
    /// </summary>
    public SiteStrategyMatch Supports(SiteProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        return Match(CloneEvidenceFactory.FromProbe(probe)).ToSiteStrategyMatch();
    }

    /// <summary>
    /// Detection lives here; Supports only converts the result into a site strategy match.
    /// </summary>
    public abstract ClonePatternMatch Match(CloneEvidence evidence);
}
