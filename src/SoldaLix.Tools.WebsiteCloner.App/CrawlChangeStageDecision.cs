namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Report shape for the change crawl's per-stage observability: the decision audit
/// trail.
/// </summary>
/// <param name="Stage">The stage the decision was made at.</param>
/// <param name="Decision">The decision taken at the stage.</param>
/// <param name="Reason">Concise sub-case label for the stage; <see langword="null"/> when the stage outcome is self-evident.</param>
internal sealed record CrawlChangeStageDecision(
   string Stage,
   string Decision,
   string? Reason = null);
