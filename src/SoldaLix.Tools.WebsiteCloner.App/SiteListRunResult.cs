/*
 * Counts the sites a site-list run handled and the sites it skipped.
 */
namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed record SiteListRunResult(
    int SiteCount,
    int SkippedCount);
