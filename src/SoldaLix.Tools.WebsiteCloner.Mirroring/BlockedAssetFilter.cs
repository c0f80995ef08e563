/*
 * Decides whether a mirrored asset may be fetched or written, using two blocklists cleaned once at
 * construction. Source patterns are checked against every asset's absolute URL and host. Script
 * tokens are checked only against assets that look like scripts, in both their URL and their local
 * path.
 */
using System.Text.RegularExpressions;
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Filters asset URLs and local paths that match mirror blocklist patterns.
/// </summary>
public sealed class BlockedAssetFilter
{
    private readonly IReadOnlyList<string> _blockedSources;
    private readonly IReadOnlyList<string> _blockedScriptTokens;

    /// <summary>Creates a filter from download options.</summary>
    public BlockedAssetFilter(DownloadOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Trimming drops blank and '#'-prefixed entries, so lists may hold comment lines, and
        // duplicates that differ only in case collapse to one.
        _blockedSources = Normalize(options.BlockedSources);
        _blockedScriptTokens = Normalize(options.BlockedScriptTokens);
    }

    /// <summary>Returns <see langword="true"/> when the asset should be fetched/written.</summary>
    public bool IsAllowed(AssetReference asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        string source = asset.Url.AbsoluteUri;

        if (_blockedSources.Any(pattern => MatchesPattern(pattern, asset.Url)))
        {
            return false;
        }

        // For example, token "analytics" blocks "/js/analytics.min.js" but leaves a non-script
        // "/img/analytics.png" alone.
        if (IsScript(asset) &&
            _blockedScriptTokens.Any(token => source.Contains(token, StringComparison.OrdinalIgnoreCase) ||
                                              (asset.LocalPath?.Contains(token, StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            return false;
        }

        return true;
    }

    /// <summary>Gets whether an asset appears to be script-like content.</summary>
    public static bool IsScript(AssetReference asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        if ((asset.ContentType?.Contains("javascript", StringComparison.OrdinalIgnoreCase) ?? false) ||
            (asset.ContentType?.Contains("ecmascript", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return true;
        }

        // The extension comes from the URL path, so a query string never affects it.
        string extension = Path.GetExtension(asset.Url.AbsolutePath);

        return extension.Equals(".js", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".mjs", StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> Normalize(IEnumerable<string> values)
        => values
            .Select(value => value.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value) && !value.StartsWith('#'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static bool MatchesPattern(string pattern, Uri url)
    {
        string absolute = url.AbsoluteUri;

        // Wildcard patterns must match the whole URL or the whole host: "cdn?.host.test" matches
        // "cdn1.host.test" but not "cdn12.host.test".
        if (pattern.Contains('*') || pattern.Contains('?'))
        {
            return WildcardMatch(absolute, pattern) ||
                   WildcardMatch(url.Host, pattern);
        }

        // A plain pattern blocks on a case-insensitive substring of the URL, the exact host, or a
        // parent domain, so "host.test" also blocks host "a.host.test".
        return absolute.Contains(pattern, StringComparison.OrdinalIgnoreCase) ||
               url.Host.Equals(pattern, StringComparison.OrdinalIgnoreCase) ||
               url.Host.EndsWith("." + pattern, StringComparison.OrdinalIgnoreCase);
    }

    private static bool WildcardMatch(string value, string pattern)
    {
        // Regex.Escape turns '*' and '?' into "\*" and "\?", which become ".*" and "."; the
        // anchors force a full match, so "*tracker*" becomes "^.*tracker.*$".
        string regex = "^" +
                       Regex.Escape(pattern)
                            .Replace("\\*", ".*", StringComparison.Ordinal)
                            .Replace("\\?", ".", StringComparison.Ordinal) +
                       "$";

        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
