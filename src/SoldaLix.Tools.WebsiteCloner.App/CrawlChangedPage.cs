namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// One previously-crawled page as a pair of its baseline and current shapes - the
/// spool's row shape.
/// </summary>
/// <param name="OldPage">The baseline shape the bootstrap recorded; the rewriter computes relative paths against this URL's directory.</param>
/// <param name="NewPage">
/// The current shape - may be a fresher fetch (stage 5) or the same baseline shape
/// (stages 2/3/4 unchanged paths). It carries the URL to enqueue.
/// </param>
internal sealed record CrawlChangedPage(
   CrawlChangePageSnapshot OldPage,
   CrawlChangePageSnapshot NewPage)
{
   /// <summary>The change crawl's starter URL for the spool - the new (current) shape's URL.</summary>
   public Uri Url => NewPage.Url;
}
