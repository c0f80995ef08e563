using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Mirror-owned URL acceptance checks that do not perform filesystem or network work.
/// </summary>
public static class MirrorUrlPolicy
{
    /// <summary>
    /// Returns true when the URL scheme is supported for the given download options.
    /// </summary>
    public static bool IsSupportedScheme(Uri url, DownloadOptions options)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(options);
        return IsSupportedScheme(url, options.AllowFileUrls);
    }

    /// <summary>
    /// Returns true when the URL scheme is supported for the given file URL setting.
    /// </summary>
    public static bool IsSupportedScheme(Uri url, bool allowFileUrls)
    {
        ArgumentNullException.ThrowIfNull(url);
        // Scheme names are compared case-insensitively; http and https are always accepted.
        return Uri.UriSchemeHttp.Equals(url.Scheme, StringComparison.OrdinalIgnoreCase) ||
            Uri.UriSchemeHttps.Equals(url.Scheme, StringComparison.OrdinalIgnoreCase) ||
            (allowFileUrls && url.IsFile);
    }
}
