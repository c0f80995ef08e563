/*
 * Builds a CloneEvidence record from a fetched page by scanning its HTML as plain text, without an
 * HTML parser. FromProbe pulls script src and stylesheet href values and resolves them against the
 * probe's final URL. It also collects API-looking URLs from both the raw text and the script URLs.
 * Each fixed DOM token, framework marker and browser feature is tested against the whole HTML
 * text.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

public static class CloneEvidenceFactory
{
    /// <summary>
    /// Both quote styles are listed because the text is matched as written, with no attribute
    /// parsing.
    /// </summary>
    private static readonly string[] DomMarkerTokens =
    [
        "id=\"app\"",
        "id='app'",
        "id=\"root\"",
        "id='root'",
        "data-reactroot",
        "ng-version"
    ];

    public static CloneEvidence FromProbe(SiteProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // Script URLs are computed first because both the API list and the framework markers reuse
        // them.
        var scriptUrls = ExtractAttributeUris(probe.Html, "src", probe.FinalUrl, IsScriptTag).ToArray();
        var stylesheetUrls = ExtractStylesheetUris(probe.Html, probe.FinalUrl).ToArray();
        // Endpoints found in the text and script URLs with API paths are merged and deduplicated
        // by absolute URI, keeping first-occurrence order, so the same /api/ URL seen twice yields
        // one entry.
        var apiUris = ExtractApiEndpoints(probe.Html, probe.FinalUrl)
            .Concat(scriptUrls.Where(IsApiUri))
            .DistinctBy(uri => uri.AbsoluteUri, StringComparer.Ordinal)
            .ToArray();

        // HasServiceWorker and UsesBrowserStorage are plain text checks; a single mention of
        // localStorage, sessionStorage or indexedDB anywhere in the HTML sets the storage flag.
        return new CloneEvidence(probe.BaseUrl, probe.FinalUrl, probe.StatusCode, probe.Headers, probe.Html)
        {
            ScriptUrls = scriptUrls,
            StylesheetUrls = stylesheetUrls,
            DomMarkers = DomMarkerTokens
                .Where(token => SiteStrategyProbeHelpers.Contains(probe.Html, token))
                .ToArray(),
            FrameworkMarkers = ExtractFrameworkMarkers(probe.Html, scriptUrls).ToArray(),
            ApiEndpoints = apiUris,
            HasServiceWorker = SiteStrategyProbeHelpers.Contains(probe.Html, "serviceWorker.register"),
            UsesBrowserStorage = SiteStrategyProbeHelpers.Contains(probe.Html, "localStorage")
                || SiteStrategyProbeHelpers.Contains(probe.Html, "sessionStorage")
                || SiteStrategyProbeHelpers.Contains(probe.Html, "indexedDB")
        };
    }

    private static IEnumerable<Uri> ExtractStylesheetUris(string html, Uri baseUri)
    {
        // A page that never says "stylesheet" has none; otherwise only the hrefs of link tags that
        // name it are returned, not ordinary links or icons.
        if (!SiteStrategyProbeHelpers.Contains(html, "stylesheet"))
        {
            return [];
        }

        return ExtractAttributeUris(html, "href", baseUri, IsStylesheetTag);
    }

    /// <summary>
    /// Searches forward for attributeName= case-insensitively and yields each quoted value whose
    /// enclosing tag passes isWantedTag, resolved against baseUri. The search is a plain substring,
    /// so "data-src=" also matches "src=", while a spaced "src = " is not found. An unclosed quote
    /// ends the scan, and offset always moves past the value, so the loop terminates.
    /// </summary>
    private static IEnumerable<Uri> ExtractAttributeUris(string html, string attributeName, Uri baseUri, Func<string, bool> isWantedTag)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            yield break;
        }

        var offset = 0;
        var token = attributeName + "=";
        while (offset < html.Length)
        {
            var tokenStart = html.IndexOf(token, offset, StringComparison.OrdinalIgnoreCase);
            if (tokenStart < 0)
            {
                yield break;
            }

            var valueStart = tokenStart + token.Length;
            if (valueStart >= html.Length)
            {
                yield break;
            }

            // Example: in <script src=app.js> the character after "=" is "a", so the value is
            // skipped; in <script src="app.js"> the quote is '"' and the value runs to the next
            // '"'.
            var quote = html[valueStart];
            if (quote is not ('"' or '\''))
            {
                offset = valueStart + 1;
                continue;
            }

            var valueEnd = html.IndexOf(quote, valueStart + 1);
            if (valueEnd < 0)
            {
                yield break;
            }

            var rawValue = html[(valueStart + 1)..valueEnd];
            // Only a value inside a wanted tag counts: the tag runs from the last "<" before the
            // attribute, with no ">" between them, to the next ">" after the value.
            var tagStart = html.LastIndexOf('<', tokenStart);
            var tagEnd = html.IndexOf('>', valueEnd);
            // Example: for <link rel="stylesheet" href="a.css">, no ">" lies between the link's
            // "<" and "href=", so the slice up to the closing ">" goes to isWantedTag. An href
            // that follows a closing ">" in plain text fails this check.
            var inWantedTag = tagStart >= 0 && html.LastIndexOf('>', tokenStart) < tagStart
                && isWantedTag(html[tagStart..(tagEnd < 0 ? html.Length : tagEnd)]);
            if (inWantedTag && TryCreateUri(baseUri, rawValue, out var uri) && uri is not null)
            {
                yield return uri;
            }

            offset = valueEnd + 1;
        }
    }

    private static IEnumerable<Uri> ExtractApiEndpoints(string html, Uri baseUri)
    {
        var markers = new[] { "/api/", "/graphql" };
        foreach (var marker in markers)
        {
            var offset = 0;
            while (offset < html.Length)
            {
                var markerStart = html.IndexOf(marker, offset, StringComparison.OrdinalIgnoreCase);
                if (markerStart < 0)
                {
                    break;
                }

                var start = markerStart;
                while (start > 0 && !IsLikelyUriBoundary(html[start - 1]))
                {
                    start--;
                }

                var end = markerStart + marker.Length;
                while (end < html.Length && !IsLikelyUriBoundary(html[end]))
                {
                    end++;
                }

                var rawValue = html[start..end];
                if (TryCreateUri(baseUri, rawValue, out var uri) && uri is not null && IsApiUri(uri))
                {
                    yield return uri;
                }

                offset = end;
            }
        }
    }

    /// <summary>
    /// Yields each name at most once, in the fixed order nextjs, vitepress, react, angular, vue,
    /// and several can appear together. For example, scripts under /_next/ plus the word react in
    /// the HTML yield both nextjs and react. The react and vue checks accept the bare word anywhere
    /// in the HTML.
    /// </summary>
    private static IEnumerable<string> ExtractFrameworkMarkers(string html, IReadOnlyList<Uri> scriptUrls)
    {
        if (SiteStrategyProbeHelpers.Contains(html, "__next_data__")
            || scriptUrls.Any(uri => SiteStrategyProbeHelpers.Contains(uri.AbsoluteUri, "/_next/")))
        {
            yield return "nextjs";
        }

        if (SiteStrategyProbeHelpers.Contains(html, "vitepress"))
        {
            yield return "vitepress";
        }

        if (SiteStrategyProbeHelpers.Contains(html, "data-reactroot")
            || SiteStrategyProbeHelpers.Contains(html, "react")
            || scriptUrls.Any(uri => SiteStrategyProbeHelpers.Contains(uri.AbsoluteUri, "react")))
        {
            yield return "react";
        }

        if (SiteStrategyProbeHelpers.Contains(html, "ng-version")
            || scriptUrls.Any(uri => SiteStrategyProbeHelpers.Contains(uri.AbsoluteUri, "angular")))
        {
            yield return "angular";
        }

        if (SiteStrategyProbeHelpers.Contains(html, "vue")
            || scriptUrls.Any(uri => SiteStrategyProbeHelpers.Contains(uri.AbsoluteUri, "vue")))
        {
            yield return "vue";
        }
    }

    private static bool TryCreateUri(Uri baseUri, string value, out Uri? uri)
    {
        uri = baseUri;
        if (string.IsNullOrWhiteSpace(value)
            || value.StartsWith("#", StringComparison.Ordinal)
            || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Uri.TryCreate(baseUri, value, out uri);
    }

    /// <summary>
    /// Only the path is checked, so a query string that mentions /api/ does not count.
    /// </summary>
    private static bool IsApiUri(Uri uri)
    {
        return SiteStrategyProbeHelpers.Contains(uri.AbsolutePath, "/api/")
            || SiteStrategyProbeHelpers.Contains(uri.AbsolutePath, "/graphql");
    }

    private static bool IsScriptTag(string tag) => tag.StartsWith("<script", StringComparison.OrdinalIgnoreCase);

    private static bool IsStylesheetTag(string tag) =>
        tag.StartsWith("<link", StringComparison.OrdinalIgnoreCase) && SiteStrategyProbeHelpers.Contains(tag, "stylesheet");

    /// <summary>
    /// Without '(' and ')' here, the left expansion in fetch(/api/x) would pull "fetch(" into the
    /// token.
    /// </summary>
    private static bool IsLikelyUriBoundary(char value)
    {
        return char.IsWhiteSpace(value) || value is '"' or '\'' or '<' or '>' or '(' or ')' or ',' or ';' or '`';
    }
}
