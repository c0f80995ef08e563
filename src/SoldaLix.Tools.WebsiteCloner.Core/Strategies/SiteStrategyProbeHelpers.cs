namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

/// <summary>
/// Helpers shared by strategy implementations.
/// </summary>
public static class SiteStrategyProbeHelpers
{
    /// <summary>
    /// Case-insensitive substring test over raw HTML, so markers also match inside scripts or text.
    /// Null or empty values never match, so a missing header (HeaderValue returns empty) is treated
    /// as absent without a null check.
    /// </summary>
    public static bool Contains(string value, string token)
    {
        return !string.IsNullOrEmpty(value) &&
               value.Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasHeader(SiteProbe probe, string name)
    {
        return HasHeader(probe.Headers, name);
    }

    public static string HeaderValue(SiteProbe probe, string name)
    {
        return HeaderValue(probe.Headers, name);
    }

    /// <summary>
    /// Header names are compared case-insensitively by scanning every entry, regardless of the
    /// comparer the dictionary itself was built with. Headers with a blank key or blank value do
    /// not count as present.
    /// </summary>
    public static bool HasHeader(IReadOnlyDictionary<string, string> headers, string name)
    {
        return headers.Any(header =>
        {
            return !string.IsNullOrWhiteSpace(header.Key)
                   && header.Key.Equals(name, StringComparison.OrdinalIgnoreCase)
                   && !string.IsNullOrWhiteSpace(header.Value);
        });
    }

    /// <summary>
    /// Returns the first entry whose name matches ignoring case, and an empty string when none
    /// does, never null.
    /// </summary>
    public static string HeaderValue(IReadOnlyDictionary<string, string> headers, string name)
    {
        foreach (var header in headers)
        {
            if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return header.Value;
            }
        }

        return string.Empty;
    }

    public static bool HeaderValueContains(
        IReadOnlyDictionary<string, string> headers,
        string name,
        string value)
    {
        // Unlike HasHeader, blank keys or values are not skipped.
        return headers.Any(header =>
        {
            return header.Key.Equals(name, StringComparison.OrdinalIgnoreCase)
                   && header.Value.Contains(value, StringComparison.OrdinalIgnoreCase);
        });
    }
}
