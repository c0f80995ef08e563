namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Bfs follows every in-scope link breadth-first, ConstrainedBranch stays within the start URL's
/// branch, and SinglePage stops after the start page.
/// </summary>
public enum CrawlMode
{
    Bfs,
    ConstrainedBranch,
    SinglePage
}
