using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

public static class BuiltInClonePatterns
{
    /// <summary>
    /// Site strategies that also act as clone patterns come first, then the generic fallbacks; the
    /// registry re-sorts by priority and Id, so list order decides nothing.
    /// </summary>
    public static IReadOnlyList<IClonePattern> All { get; } =
        BuiltInSiteStrategies.All
            .OfType<IClonePattern>()
            .Concat(
            [
                new ApiBackedApplicationPattern(),
                new SinglePageApplicationPattern(),
                new ServerRenderedApplicationPattern(),
                new StaticSitePattern()
            ])
            .ToArray();
}
