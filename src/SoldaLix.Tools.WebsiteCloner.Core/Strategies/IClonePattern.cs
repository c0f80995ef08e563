using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

/// <summary>
/// A detector for one kind of site or application, matched against evidence from its start page.
/// </summary>
public interface IClonePattern
{
    ClonePatternDescriptor Descriptor { get; }

    CloneAppKind AppKind { get; }

    ClonePatternMatch Match(CloneEvidence evidence);
}
