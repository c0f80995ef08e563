/*
 * Finds page URLs by fetching the host's /sitemap.xml and following sitemap indexes breadth-first.
 * A queue holds the sitemaps still to fetch. A loc entry under a sitemap element goes back into
 * the queue, and one under a url element goes into the results. At most 25 sitemaps are attempted,
 * and a failed fetch or parse is skipped rather than thrown.
 */
using System.Xml.Linq;
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed class HttpSitemapUrlDiscoverer : ISitemapUrlDiscoverer
{
    private const int MaxSitemapDocuments = 25;
    private const int MaxDiscoveredUrls = 10_000;

    public async Task<IReadOnlyList<Uri>> DiscoverAsync(
        Uri startUrl,
        CrawlerOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(startUrl);
        ArgumentNullException.ThrowIfNull(options);

        // A start URL with any other scheme yields an empty list without sending a request.
        if (startUrl.Scheme is not ("http" or "https"))
        {
            return [];
        }

        using var httpClient = new HttpClient
        {
            Timeout = options.NavigationTimeout
        };
        var discovered = new List<Uri>();
        var visitedSitemaps = new HashSet<string>(StringComparer.Ordinal);
        var pendingSitemaps = new Queue<Uri>();
        // The rooted path replaces the start path, so a start at /blog/post still fetches
        // /sitemap.xml on the same host.
        pendingSitemaps.Enqueue(new Uri(startUrl, "/sitemap.xml"));

        // The limits are checked once per document, so one large sitemap can push the count past
        // 10,000, and the final Take trims it back. A URL dequeued after a limit is reached is
        // dropped.
        while (pendingSitemaps.TryDequeue(out var sitemapUrl)
            && visitedSitemaps.Count < MaxSitemapDocuments
            && discovered.Count < MaxDiscoveredUrls)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sitemapKey = SpiderUri.CanonicalKey(sitemapUrl);
            // A sitemap is marked visited before it is fetched, so failed fetches count toward the
            // 25, and sitemap indexes that reference each other are not fetched again.
            if (!visitedSitemaps.Add(sitemapKey))
            {
                continue;
            }

            string xml;
            try
            {
                using var response = await httpClient.GetAsync(sitemapUrl, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }

                xml = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            // The client's timeout surfaces as a cancellation that the caller did not ask for; that
            // sitemap is skipped like any other failed fetch.
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                continue;
            }

            EnqueueSitemapEntries(sitemapUrl, xml, pendingSitemaps, discovered);
        }

        // DistinctBy keeps the first URL for each canonical key, so the result stays in sitemap
        // order.
        return discovered
            .DistinctBy(SpiderUri.CanonicalKey)
            .Take(MaxDiscoveredUrls)
            .ToArray();
    }

    private static void EnqueueSitemapEntries(
        Uri sitemapUrl,
        string xml,
        Queue<Uri> pendingSitemaps,
        List<Uri> discovered)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(xml);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Malformed XML adds nothing from this document.
            return;
        }

        // Matching on LocalName accepts loc elements in any XML namespace.
        foreach (var locElement in document.Descendants().Where(element => element.Name.LocalName == "loc"))
        {
            var rawUrl = locElement.Value.Trim();
            // A relative entry resolves against the sitemap's own URL, and an unparsable one is
            // skipped. A loc under any parent other than sitemap or url is ignored.
            if (!Uri.TryCreate(sitemapUrl, rawUrl, out var url))
            {
                continue;
            }

            var parentName = locElement.Parent?.Name.LocalName;
            if (string.Equals(parentName, "sitemap", StringComparison.OrdinalIgnoreCase))
            {
                pendingSitemaps.Enqueue(SpiderUri.Normalize(url));
            }
            else if (string.Equals(parentName, "url", StringComparison.OrdinalIgnoreCase))
            {
                discovered.Add(SpiderUri.Normalize(url));
            }
        }
    }
}
