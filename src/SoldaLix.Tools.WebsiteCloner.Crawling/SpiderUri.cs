using System.Collections.Generic;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public static class SpiderUri
{
    public static Uri Normalize(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        var builder = new UriBuilder(url)
        {
            Fragment = string.Empty
        };

        // Only a non-empty host is lowercased. The fragment is always cleared, so page#a and
        // page#b normalize to the same Uri.
        if (builder.Host.Length > 0)
        {
            builder.Host = builder.Host.ToLowerInvariant();
        }

        return builder.Uri;
    }

    /// <summary>
    /// Because Normalize runs first, URLs that differ only in fragment or host case produce the
    /// same escaped key.
    /// </summary>
    public static string CanonicalKey(Uri url)
        => Normalize(url).GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped);

    public static bool SameSiteAcrossHttpSchemes(Uri candidate, Uri origin)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(origin);

        var candidateVariants = CanonicalOriginVariants(candidate);
        var originVariants = CanonicalOriginVariants(origin);
        return candidateVariants.Overlaps(originVariants);
    }

    private static HashSet<(string Scheme, string Host, int Port)> CanonicalOriginVariants(Uri url)
    {
        var variants = new HashSet<(string Scheme, string Host, int Port)>();
        // A URL without a host yields an empty set, so it never counts as the same site as
        // anything.
        if (string.IsNullOrWhiteSpace(url.Host))
        {
            return variants;
        }

        var scheme = url.Scheme.ToLowerInvariant();
        foreach (var host in HostVariants(url.Host))
        {
            variants.Add((scheme, host, EffectivePort(url, scheme)));
        }

        if (url.IsDefaultPort && scheme is "http" or "https")
        {
            var otherScheme = scheme == "https" ? "http" : "https";
            var otherPort = otherScheme == "https" ? 443 : 80;
            foreach (var host in HostVariants(url.Host))
            {
                variants.Add((otherScheme, host, otherPort));
            }
        }

        return variants;
    }

    private static IEnumerable<string> HostVariants(string host)
    {
        var normalized = host.ToLowerInvariant();
        yield return normalized;
        if (normalized.StartsWith("www.", StringComparison.Ordinal))
        {
            yield return normalized[4..];
        }
        else
        {
            yield return $"www.{normalized}";
        }
    }

    /// <summary>
    /// An explicit port is returned unchanged. A default port becomes 443 or 80, or -1 for any
    /// other scheme.
    /// </summary>
    private static int EffectivePort(Uri url, string scheme)
    {
        if (!url.IsDefaultPort)
        {
            return url.Port;
        }

        return scheme switch
        {
            "https" => 443,
            "http" => 80,
            _ => -1
        };
    }
}
