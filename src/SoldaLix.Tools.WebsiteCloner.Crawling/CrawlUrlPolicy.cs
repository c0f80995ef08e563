/*
 * Filters URLs down to those likely to be HTML pages before they are crawled.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public static class CrawlUrlPolicy
{
    public static bool IsCrawlable(Uri url, CrawlerOptions options)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(options);

        // Non-HTTP(S) URLs are allowed only as file URLs and only when AllowFileUrls is set; every
        // case then needs a page-like extension.
        if (!url.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !url.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return options.AllowFileUrls
                && url.Scheme.Equals(Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase)
                && IsLikelyPageUrl(url);
        }

        return IsLikelyPageUrl(url);
    }

    public static bool IsLikelyPageUrl(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        // An extensionless path counts as a page, e.g. "/about" or "/"; otherwise only the listed
        // HTML and server page extensions pass, ignoring case, so "/logo.png" is rejected.
        var extension = Path.GetExtension(url.AbsolutePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            return true;
        }

        return extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".htm", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".xhtml", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".php", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".asp", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".aspx", StringComparison.OrdinalIgnoreCase);
    }
}
