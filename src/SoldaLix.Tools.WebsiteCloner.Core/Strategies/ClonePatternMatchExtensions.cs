/*
 * Converts a clone pattern match into a site strategy match, carrying over only Supported,
 * Confidence and Reason.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

internal static class ClonePatternMatchExtensions
{
    public static SiteStrategyMatch ToSiteStrategyMatch(this ClonePatternMatch match)
    {
        return new SiteStrategyMatch(match.Supported, match.Confidence, match.Reason);
    }
}
