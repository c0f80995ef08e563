using System.Security.Cryptography;
using System.Text;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Maps a URL to its '/'-separated path under the mirror root, the same path for the same URL every
/// time: pages become a folder's index.html, same-site assets keep their URL path, and other hosts
/// and query strings get paths of their own.
/// </summary>
public static class MirrorPathMapper
{
    private const string ExternalFolder = "_external";

    /// <summary>
    /// Characters refused in a file name on any platform, so a mirror has the same layout
    /// everywhere.
    /// </summary>
    private static readonly char[] UnsafeFileNameCharacters = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// Examples with base https://example.com/: the page /docs/ gives "docs/index.html", the page
    /// /about gives "about/index.html", the asset /css/a.css?v=2 gives "css/a-q&lt;hash&gt;.css" and
    /// https://cdn.example.net/x.js gives "_external/cdn.example.net/x.js".
    /// </summary>
    public static string ToLocalPath(Uri url, Uri? baseUrl, bool isPage, string? contentTypeHint)
    {
        ArgumentNullException.ThrowIfNull(url);

        var segments = url.AbsolutePath
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(SafeSegment)
            .ToList();
        var isFolder = segments.Count == 0 || url.AbsolutePath.EndsWith('/');
        var extension = isFolder ? string.Empty : Path.GetExtension(segments[^1]);

        if (isPage)
        {
            // A page that is not already an .html file is served as the index of its own folder.
            if (!extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".htm", StringComparison.OrdinalIgnoreCase))
            {
                segments.Add("index.html");
            }
        }
        else if (isFolder)
        {
            segments.Add("index" + ExtensionFromHint(contentTypeHint));
        }
        else if (extension.Length == 0)
        {
            segments[^1] += ExtensionFromHint(contentTypeHint);
        }

        // The query gets a short hash of its own, so /a.css?v=1 and /a.css?v=2 stay two files.
        if (url.Query.Length > 1)
        {
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.Query)))[..8].ToLowerInvariant();
            var last = segments[^1];
            segments[^1] = Path.GetFileNameWithoutExtension(last) + "-q" + hash + Path.GetExtension(last);
        }

        if (!IsSameSite(url, baseUrl))
        {
            var host = string.IsNullOrEmpty(url.Host) ? "local" : SafeSegment(url.Host.ToLowerInvariant());
            segments.InsertRange(0, [ExternalFolder, url.IsDefaultPort ? host : $"{host}-{url.Port}"]);
        }

        return string.Join('/', segments);
    }

    /// <summary>
    /// Gives one form for a relative path: '/' separators, no empty or "." segments, and ".."
    /// applied, so "./a//b/../c.css" becomes "a/c.css".
    /// </summary>
    public static string NormalizeRelativePath(string relativePath)
    {
        ArgumentNullException.ThrowIfNull(relativePath);

        var segments = new List<string>();
        foreach (var segment in relativePath.Replace('\\', '/').Split('/'))
        {
            if (segment is "" or ".")
            {
                continue;
            }

            if (segment == "..")
            {
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }

                continue;
            }

            segments.Add(segment);
        }

        return string.Join('/', segments);
    }

    private static bool IsSameSite(Uri url, Uri? baseUrl)
    {
        // http and https on their default ports count as one site.
        return baseUrl is null
            || (string.Equals(url.Host, baseUrl.Host, StringComparison.OrdinalIgnoreCase)
                && (url.Port == baseUrl.Port || (url.IsDefaultPort && baseUrl.IsDefaultPort)));
    }

    private static string ExtensionFromHint(string? contentTypeHint)
    {
        // Only styles and scripts need an extension to be served with the right type.
        if (contentTypeHint?.Contains("css", StringComparison.OrdinalIgnoreCase) == true)
        {
            return ".css";
        }

        return contentTypeHint?.Contains("javascript", StringComparison.OrdinalIgnoreCase) == true ? ".js" : string.Empty;
    }

    private static string SafeSegment(string segment)
    {
        var unescaped = Uri.UnescapeDataString(segment);
        var builder = new StringBuilder(unescaped.Length);
        foreach (var character in unescaped)
        {
            builder.Append(char.IsControl(character) || UnsafeFileNameCharacters.Contains(character) ? '_' : character);
        }

        return builder.ToString();
    }
}
