/*
 * Derives filesystem-safe per-page names; the rendered HTML path and the screenshot path share the
 * PageSlugFor slug, so one URL maps to matching files in both folders.
 */
using System.Security.Cryptography;
using System.Text;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public static class CrawlPagePaths
{
    public const string DefaultScreenshotViewportName = "desktop";
    public const int DefaultScreenshotWidth = 1365;
    public const int DefaultScreenshotHeight = 768;
    public const bool DefaultScreenshotFullPage = true;

    public static PageScreenshotRequest CreateScreenshotRequest(DirectoryInfo cloneOutRoot, Uri url)
    {
        ArgumentNullException.ThrowIfNull(cloneOutRoot);
        ArgumentNullException.ThrowIfNull(url);

        // Forward slashes stay in the request's relative path; only the destination uses the
        // platform separator.
        var relativePath = $"screenshots/{PageSlugFor(url)}/{DefaultScreenshotViewportName}.png";
        var destination = new FileInfo(Path.Combine(cloneOutRoot.FullName, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        return new PageScreenshotRequest(
            DefaultScreenshotViewportName,
            DefaultScreenshotWidth,
            DefaultScreenshotHeight,
            DefaultScreenshotFullPage,
            destination,
            relativePath);
    }

    public static string RenderedPathFor(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        return "rendered/" + PageSlugFor(url) + ".html";
    }

    public static string PageSlugFor(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        // Scheme, port and fragment are left out, so the http and https forms of a URL share a
        // slug.
        var raw = url.Host + url.AbsolutePath + url.Query;
        var builder = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // Example: "example.com/a?b=1" becomes "example.com_a_b_1".
            builder.Append(char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_');
        }

        var slug = builder.ToString().Trim('_');
        if (string.IsNullOrEmpty(slug))
        {
            slug = "index";
        }

        // Over 120 chars, the slug is cut to 80 and suffixed with 12 hex chars of the raw string's
        // SHA-256, giving 93 chars.
        if (slug.Length > 120)
        {
            var hash = Convert
                .ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..12]
                .ToLowerInvariant();
            slug = slug[..80] + "_" + hash;
        }

        return slug;
    }
}
