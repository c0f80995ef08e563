/*
 * Holds a crawl's results: pages, alternate base URLs, HAR and manifest files and per-start-URL
 * entries, with both counts derived from Pages.
 */
using System.IO;

namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record CrawlEntry(Uri StartUrl, DateTimeOffset CapturedAtUtc, IReadOnlyList<Uri> PageUrls);

public sealed record CrawlManifest(
    Uri BaseUrl,
    DateTimeOffset ScannedAtUtc,
    IReadOnlyList<RenderedPage> Pages,
    IReadOnlyList<Uri> AlternateBaseUrls,
    FileInfo HarFile,
    FileInfo ManifestFile,
    IReadOnlyList<CrawlEntry> Entries)
{
    public int PageCount => Pages.Count;

    /// <summary>
    /// Counts distinct asset URLs across all pages, so a stylesheet used by two pages counts once.
    /// </summary>
    public int AssetCount => Pages.SelectMany(page => page.Assets).Select(asset => asset.Url).Distinct().Count();
}
