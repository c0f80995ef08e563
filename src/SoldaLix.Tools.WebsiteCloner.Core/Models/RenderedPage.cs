namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Represents the result of rendering a page in a browser engine.
/// </summary>
public sealed record RenderedPage
{
    /// <summary>
    /// Creates a rendered page result.
    /// </summary>
    /// <param name="url">The rendered page URL.</param>
    /// <param name="statusCode">The HTTP status code reported by the response.</param>
    /// <param name="renderedPath">The path where rendered HTML was stored.</param>
    /// <param name="assets">The static assets discovered during rendering.</param>
    /// <param name="screenshots">The viewport captures produced for the rendered page.</param>
    /// <param name="aliasUrls">Equivalent URLs whose destination converges on this rendered page.</param>
    public RenderedPage(
        Uri                             url,
        int                             statusCode,
        string?                         renderedPath,
        IReadOnlyList<AssetReference>   assets,
        IReadOnlyList<PageScreenshot>?  screenshots = null,
        IReadOnlyList<Uri>?             aliasUrls = null )
    {
        Url          = url;
        StatusCode   = statusCode;
        RenderedPath = renderedPath;
        Assets       = assets;
        // Missing screenshot and alias lists become empty lists, so readers never need to check
        // them for null, while assets are stored exactly as passed in.
        Screenshots  = screenshots ?? [];
        AliasUrls    = aliasUrls   ?? [];
    }

    /// <summary>
    /// The init setters let a with-expression replace a list with null, so the non-null rule holds
    /// only for values built through the constructor.
    /// </summary>
    public Uri                           Url          { get; init; }
    public int                           StatusCode   { get; init; }
    public string?                       RenderedPath { get; init; }
    public IReadOnlyList<AssetReference> Assets       { get; init; }
    public IReadOnlyList<PageScreenshot> Screenshots  { get; init; }
    public IReadOnlyList<Uri>            AliasUrls    { get; init; }
}
