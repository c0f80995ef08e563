/*
 * Stores the source URL in app preferences in the absolute form produced by HttpUrlParser, and
 * TryNormalize is the shared check for both loading and saving.
 */
using SoldaLix.Tools.WebsiteCloner.Core;

namespace SoldaLix.Tools.WebsiteCloner.Maui;

public sealed class SourceUrlSettings
{
    private const string PreferenceKey = "source_url";

    /// <summary>
    /// A stored value that no longer parses is returned as an empty string instead of throwing.
    /// </summary>
    public string Load() => TryNormalize(Preferences.Default.Get(PreferenceKey, string.Empty), out string normalized) ? normalized : string.Empty;

    public void Save(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (!TryNormalize(url.AbsoluteUri, out string normalized))
        {
            throw new ArgumentException("A valid HTTP or HTTPS URL is required.", nameof(url));
        }

        Preferences.Default.Set(PreferenceKey, normalized);
    }

    public static bool TryNormalize(string? value, out string normalizedUrl)
    {
        normalizedUrl = string.Empty;
        if (!HttpUrlParser.TryParse(value, out Uri? url))
        {
            return false;
        }

        normalizedUrl = url.AbsoluteUri;
        return true;
    }
}
