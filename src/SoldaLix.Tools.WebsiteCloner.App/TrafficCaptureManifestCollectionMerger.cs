using System.Collections.Immutable;
using System.Security.Cryptography;
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.App;

public static class TrafficCaptureManifestCollectionMerger
{
    /// <summary>
    /// Merges two capture manifests of the same collection. Every recorded exchange is kept,
    /// deduplicated on method + URL + request body. Identical URLs with different variable
    /// data (a CSRF token, a JWT) are kept as distinct exchanges.
    /// If the existing manifest targets a different site, it is discarded.
    /// </summary>
    public static TrafficCaptureManifest Merge(
        TrafficCaptureManifest? existing,
        TrafficCaptureManifest current,
        Uri entryUrl)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(entryUrl);

        // A missing manifest or one for a different site is not merged at all; only this run's
        // exchanges survive, renumbered from ex-000001.
        if (existing is null || !CrawlManifestCollectionMerger.SameSite(existing.BaseUrl, entryUrl))
        {
            return current with
            {
                BaseUrl = SiteOrigin(entryUrl),
                Exchanges = NormalizeExchangeIds(current.Exchanges),
            };
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Current exchanges are concatenated first, so on a duplicate key the entry from this run
        // wins and the older one is dropped; reversing the order would keep stale responses.
        var merged = current.Exchanges
            .Concat(existing.Exchanges)
            .Where(exchange => seen.Add(ExchangeKey(exchange)))
            .ToArray();

        return current with
        {
            BaseUrl = SiteOrigin(entryUrl),
            CapturedAtUtc = current.CapturedAtUtc >= existing.CapturedAtUtc
                ? current.CapturedAtUtc
                : existing.CapturedAtUtc,
            Exchanges = NormalizeExchangeIds(merged),
        };
    }

    /// <summary>
    /// Renumbering in list order gives every exchange a collection-wide unique id.
    /// </summary>
    private static IReadOnlyList<CapturedHttpExchange> NormalizeExchangeIds(
        IReadOnlyList<CapturedHttpExchange> exchanges)
        => exchanges
            .Select((exchange, index) => exchange with { Id = $"ex-{index + 1:000000}" })
            .ToArray();

    /// <summary>
    /// Method + canonical URL + SHA-256 of the request body. Identifies the same request with
    /// its same variable data; a request whose body embeds fresh tokens forms a new key.
    /// </summary>
    private static string ExchangeKey(CapturedHttpExchange exchange)
        => string.Join(
            '|',
            NormalizeMethod(exchange.Request.Method),
            CanonicalUrlKey(exchange.Request.Url),
            exchange.Request.Body?.Sha256Hash ?? string.Empty);

    /// <summary>
    /// A blank method counts as GET, and " post" and "POST" produce the same key.
    /// </summary>
    private static string NormalizeMethod(string method)
        => string.IsNullOrWhiteSpace(method) ? "GET" : method.Trim().ToUpperInvariant();

    private static Uri SiteOrigin(Uri url)
    {
        var builder = new UriBuilder(url)
        {
            Path = "/",
            Query = string.Empty,
            Fragment = string.Empty,
        };

        if (url.IsDefaultPort)
        {
            builder.Port = -1;
        }

        return builder.Uri;
    }

    /// <summary>
    /// Query is kept, so URLs differing only in query string stay distinct; only fragment, letter
    /// case of host and scheme, and default port are normalized.
    /// </summary>
    private static string CanonicalUrlKey(Uri value)
    {
        var builder = new UriBuilder(value)
        {
            Fragment = string.Empty,
            Host = value.Host.ToLowerInvariant(),
            Scheme = value.Scheme.ToLowerInvariant(),
        };

        if (value.IsDefaultPort)
        {
            builder.Port = -1;
        }

        return builder.Uri.AbsoluteUri;
    }
}
