/*
 * Rewrites href values in a, area and link tags so that same-site links to mirrored HTML pages use
 * Hugo routes. RewriteKnownPageLinks builds a case-insensitive map from normalized page paths to
 * routes. It then resolves each matched URL against the current page's address and looks up the
 * resolved path in that map. Any link that can't be resolved, points to another site, or has no
 * map entry is returned exactly as written.
 */
using System.Text.RegularExpressions;

namespace SoldaLix.Tools.WebsiteCloner.Exporting;

/// <summary>
/// Rewrites same-site links in cached HTML that point to known mirrored pages into their Hugo routes,
/// keeping query and fragment. Asset URLs and external links are left unchanged.
/// </summary>
public static partial class HugoStaticHtmlRewriter
{
    public static string RewriteKnownPageLinks(
        string html,
        Uri siteBaseUrl,
        IEnumerable<string> relativeHtmlPaths,
        string currentRelativeHtmlPath)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentNullException.ThrowIfNull(siteBaseUrl);
        ArgumentNullException.ThrowIfNull(relativeHtmlPaths);
        ArgumentException.ThrowIfNullOrWhiteSpace(currentRelativeHtmlPath);

        Dictionary<string, string> routes = CreateRouteMap(relativeHtmlPaths);
        // Backslashes are turned into slashes and a single leading slash is forced, e.g.
        // "docs\a.html" becomes "/docs/a.html", so relative links resolve from that page's
        // directory.
        var currentPath = "/" + currentRelativeHtmlPath.Replace('\\', '/').TrimStart('/');
        Uri currentPageUrl = new(siteBaseUrl, currentPath);

        return PageLinkRegex().Replace(html, match =>
        {
            string prefix = match.Groups["prefix"].Value;
            string quote = match.Groups["quote"].Value;
            string rawUrl = match.Groups["url"].Value;

            // The lookup uses the same normalized key form as the map, so escaping, letter case
            // and a trailing slash don't prevent a match.
            if (!TryResolvePageUrl(rawUrl, currentPageUrl, siteBaseUrl, out Uri target) ||
                !routes.TryGetValue(NormalizeRouteKey(target.AbsolutePath), out var hugoRoute))
            {
                return match.Value;
            }

            // The original quote character is kept. From /docs/a.html,
            // "../guide/index.html?x=1#top" resolves to /guide/index.html, which maps to
            // "/guide/", giving "/guide/?x=1#top".
            return $"{prefix}{quote}{hugoRoute}{target.Query}{target.Fragment}{quote}";
        });
    }

    private static bool TryResolvePageUrl(string rawUrl, Uri currentPageUrl, Uri siteBaseUrl, out Uri target)
    {
        // The out value is set before any early return, so it is defined even when false is
        // returned.
        target = currentPageUrl;

        // Fragment-only links and non-navigational schemes are never rewritten.
        if (string.IsNullOrWhiteSpace(rawUrl) ||
            rawUrl.StartsWith('#') ||
            rawUrl.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
            rawUrl.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ||
            rawUrl.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
            rawUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (rawUrl.StartsWith("//", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate($"{siteBaseUrl.Scheme}:{rawUrl}", UriKind.Absolute, out Uri? protocolRelativeTarget))
            {
                return false;
            }

            target = protocolRelativeTarget;
            return IsSameSiteHostOrAlias(target, siteBaseUrl);
        }

        // A root-relative path such as "/docs/" parses as an absolute file URI on Linux and macOS,
        // so only values that do not start with a slash are taken as absolute.
        if (!rawUrl.StartsWith('/') && Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri? absoluteTarget))
        {
            target = absoluteTarget;
            return (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps) &&
                   IsSameSiteHostOrAlias(target, siteBaseUrl);
        }

        // Relative and root-relative values resolve onto the current page's host, so no host check
        // is needed here.
        if (!Uri.TryCreate(currentPageUrl, rawUrl, out Uri? relativeTarget))
        {
            return false;
        }

        target = relativeTarget;
        return true;
    }

    private static Dictionary<string, string> CreateRouteMap(IEnumerable<string> relativeHtmlPaths)
    {
        Dictionary<string, string> routes = new(StringComparer.OrdinalIgnoreCase);

        foreach (var relativePath in relativeHtmlPaths)
        {
            var normalizedPath = relativePath.Replace('\\', '/').TrimStart('/');
            if (!IsHtml(normalizedPath))
            {
                continue;
            }

            var fileName = Path.GetFileName(normalizedPath);
            // Index files map to their directory. For the root "index.html", the directory name is
            // empty, so the route is "//", which the next step reduces to "/".
            var route = fileName.Equals("index.html", StringComparison.OrdinalIgnoreCase) ||
                        fileName.Equals("index.htm", StringComparison.OrdinalIgnoreCase)
                ? "/" + Path.GetDirectoryName(normalizedPath)?.Replace('\\', '/').Trim('/') + "/"
                : "/" + normalizedPath;
            route = route.Replace("//", "/", StringComparison.Ordinal);

            // Keys are case-insensitive, so a later path that normalizes to the same key replaces
            // the earlier route.
            routes[NormalizeRouteKey(route)] = route;

            // A directory route is also keyed under index.html and index.htm, so links naming
            // either file find it.
            if (route.EndsWith("/", StringComparison.Ordinal))
            {
                routes[NormalizeRouteKey(route + "index.html")] = route;
                routes[NormalizeRouteKey(route + "index.htm")] = route;
            }
        }

        return routes;
    }

    private static bool IsSameSiteHostOrAlias(Uri target, Uri siteBaseUrl)
    {
        if (target.Host.Equals(siteBaseUrl.Host, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return HostStem(target.Host).Equals(HostStem(siteBaseUrl.Host), StringComparison.OrdinalIgnoreCase);
    }

    private static string HostStem(string host)
    {
        var trimmed = host.TrimEnd('.');
        if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[4..];
        }

        var parts = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A single-label host such as "localhost" is returned whole.
        return parts.Length < 2 ? trimmed : string.Join('.', parts[..^1]);
    }

    private static string NormalizeRouteKey(string path)
    {
        // Unescaping lets "/my%20page.html" match "/my page.html". Trimming the trailing slash,
        // except on the root "/", makes "/docs/" and "/docs" one key.
        var unescaped = Uri.UnescapeDataString(path).Replace('\\', '/');
        if (!unescaped.StartsWith("/", StringComparison.Ordinal))
        {
            unescaped = "/" + unescaped;
        }

        if (unescaped.Length > 1)
        {
            unescaped = unescaped.TrimEnd('/');
        }

        return unescaped;
    }

    private static bool IsHtml(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".html", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".htm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The backreference requires the closing quote to match the opening one. Unquoted href values
    /// and URLs containing quotes or angle brackets are not matched.
    /// </summary>
    [GeneratedRegex(@"(?<prefix><(?:a|area|link)\b[^>]*?\bhref\s*=\s*)(?<quote>[""'])(?<url>[^""'<>]+)\k<quote>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PageLinkRegex();
}
