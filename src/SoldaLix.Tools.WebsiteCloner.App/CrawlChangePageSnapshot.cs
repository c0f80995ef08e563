namespace SoldaLix.Tools.WebsiteCloner.App;

// The Req 7.x change-detection model. These are plain decodable records - no I/O,
// no network - so the comparison decisions are unit-testable on their own. After
// the first full crawl, a change run persists one snapshot per normalized page
// URL (`CrawlChangePageSnapshot`) and spools the changed ones (`CrawlChangedPage`)
// for the main crawl's existing `PageRewriter` + `AssetScanner` pipeline. The
// per-asset shape (`CrawlChangeAsset`) and the per-stage observability record
// (`CrawlChangeStageDecision`) ride along.
//
// These stay `internal` (not `public`): they are App-exe-project plumbing for a
// feature invoked through the existing CLI entry point.

/// <summary>
/// One baseline or current view of a specific normalized page URL, captured at the
/// end of a crawl. <see cref="RenderedHtml"/> is the rewritten HTML the stage 3/4
/// content-hash comparator hashes; the <see cref="Assets"/> list is the page's asset
/// set, hashed per <see cref="CrawlChangeAsset"/>.
/// </summary>
internal sealed record CrawlChangePageSnapshot
{
   /// <param name="url">Normalized final URL after redirects - the manifest's primary key.</param>
   /// <param name="statusCode">HTTP status of the fetch (200/301/404/etc.).</param>
   /// <param name="renderedHtml">
   /// The page's post-rewrite HTML text - what stage 3/4 hashes. Carried alongside
   /// <see cref="RenderedPath"/> so the content-hash comparison does not require a file
   /// read at decide time.
   /// </param>
   /// <param name="assets">The assets this page references discovered after rewrite; <see langword="null"/> becomes an empty list.</param>
   /// <param name="renderedPath">The copy-tree-relative path the rewriter emitted the page to, or <see langword="null"/> where the rewrite did not run.</param>
   public CrawlChangePageSnapshot(
      Uri url,
      int statusCode,
      string renderedHtml,
      IReadOnlyList<CrawlChangeAsset>? assets = null,
      string? renderedPath = null)
   {
      // Url is stored as passed; the constructor does not normalize it, so callers must supply the
      // already-normalized final URL the manifest keys on.
      Url = url;
      StatusCode = statusCode;
      // RenderedHtml is not null-checked here; the hash comparison relies on callers passing the
      // post-rewrite text.
      RenderedHtml = renderedHtml;
      // A null asset list is stored as the shared empty array, so readers can enumerate Assets
      // without a null check; an explicit empty list is kept as given.
      Assets = assets ?? Array.Empty<CrawlChangeAsset>();
      RenderedPath = renderedPath;
   }

   public Uri Url { get; init; }

   public int StatusCode { get; init; }

   public string RenderedHtml { get; init; }

   public IReadOnlyList<CrawlChangeAsset> Assets { get; init; }

   public string? RenderedPath { get; init; }
}
