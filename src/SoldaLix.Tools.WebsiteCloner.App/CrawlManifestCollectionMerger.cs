/*
 * Combines a stored crawl manifest with a fresh crawl from one start URL. It keeps pages that
 * earlier crawls found from other start URLs, and it records which start URL produced which pages.
 * Site identity rests on `SameSite`, which compares host, scheme and port. Page identity rests on
 * `CanonicalUrlKey`, which ignores fragments and the case of the scheme and host. The merged
 * manifest always gets the site origin as its base and the opposite http/https scheme as an
 * alternate base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.App;

public static class CrawlManifestCollectionMerger
{
    /// <summary>
    /// Pages from `current` replace stored pages with the same key. Stored pages from other start
    /// URLs are kept, and they follow the current pages in the result. `existing` may be null, but
    /// `current` and `entryUrl` may not.
    /// </summary>
    public static CrawlManifest Merge(CrawlManifest existing, CrawlManifest current, Uri entryUrl)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(entryUrl);

        Uri siteOrigin = SiteOrigin(entryUrl);
        CrawlEntry currentEntry = new(
            entryUrl,
            current.ScannedAtUtc,
            [.. current.Pages.Select(page => page.Url)]);

        // With no stored manifest, or one for another site, nothing is merged: earlier pages and
        // entries are discarded and only this crawl's entry is kept.
        if (existing is null || !SameSite(existing.BaseUrl, entryUrl))
        {
            return current with
            {
                BaseUrl = siteOrigin,
                AlternateBaseUrls = AlternateBaseUrls(siteOrigin),
                Entries = [currentEntry],
            };
        }

        // Keys of pages recorded by earlier crawls of this same start URL and by no other entry;
        // those pages are dropped even when the fresh crawl no longer finds them, while a page that
        // another entry still lists is kept.
        HashSet<string> replacedEntryPageKeys = existing.Entries
            .Where(entry => SameUrlWithoutFragment(entry.StartUrl, entryUrl))
            .SelectMany(entry => entry.PageUrls)
            .Select(CanonicalUrlKey)
            .ToHashSet(StringComparer.Ordinal);
        replacedEntryPageKeys.ExceptWith(existing.Entries
            .Where(entry => !SameUrlWithoutFragment(entry.StartUrl, entryUrl))
            .SelectMany(entry => entry.PageUrls)
            .Select(CanonicalUrlKey));
        // A stored page whose key matches a freshly crawled page gives way to the fresh copy, so
        // no key appears twice.
        HashSet<string> currentPageKeys = current.Pages
            .Select(page => CanonicalUrlKey(page.Url))
            .ToHashSet(StringComparer.Ordinal);
        IEnumerable<RenderedPage> preservedPages = existing.Pages.Where(page =>
        {
            string key = CanonicalUrlKey(page.Url);
            return !replacedEntryPageKeys.Contains(key) && !currentPageKeys.Contains(key);
        });
        // The current entry comes first. It replaces every stored entry with the same start URL,
        // ignoring fragments, while entries for other start URLs keep their order.
        CrawlEntry[] mergedEntries = [currentEntry, .. existing.Entries.Where(entry => !SameUrlWithoutFragment(entry.StartUrl, entryUrl))];

        return current with
        {
            BaseUrl = siteOrigin,
            Pages = [.. current.Pages.Concat(preservedPages)],
            AlternateBaseUrls = AlternateBaseUrls(siteOrigin),
            Entries = mergedEntries,
        };
    }

    public static bool ContainsEntry(CrawlManifest manifest, Uri entryUrl)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(entryUrl);

        return manifest.Entries.Any(entry => SameUrlWithoutFragment(entry.StartUrl, entryUrl));
    }

    public static bool SameSite(Uri siteUrl, Uri candidate)
    {
        ArgumentNullException.ThrowIfNull(siteUrl);
        ArgumentNullException.ThrowIfNull(candidate);

        if (!string.Equals(siteUrl.Host, candidate.Host, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(siteUrl.Scheme, candidate.Scheme, StringComparison.OrdinalIgnoreCase)
            ? siteUrl.Port == candidate.Port
            : siteUrl.IsDefaultPort
                && candidate.IsDefaultPort
                && IsHttpScheme(siteUrl.Scheme)
                && IsHttpScheme(candidate.Scheme);
    }

    private static bool IsHttpScheme(string scheme)
    {
        return string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    private static Uri SiteOrigin(Uri url)
    {
        UriBuilder builder = new(url)
        {
            Path = "/",
            Query = string.Empty,
            Fragment = string.Empty,
        };

        if (url.IsDefaultPort)
        {
            // A port of -1 tells `UriBuilder` to use the scheme's default port.
            builder.Port = -1;
        }

        return builder.Uri;
    }

    private static IReadOnlyList<Uri> AlternateBaseUrls(Uri baseUrl)
    {
        if (baseUrl.Scheme is not ("http" or "https"))
        {
            return Array.Empty<Uri>();
        }

        UriBuilder builder = new(baseUrl)
        {
            Scheme = baseUrl.Scheme == Uri.UriSchemeHttps
                ? Uri.UriSchemeHttp
                : Uri.UriSchemeHttps,
        };

        // The port is reset so the switched scheme uses its own default; otherwise 443 would stay
        // on an http URL.
        if (baseUrl.IsDefaultPort)
        {
            builder.Port = -1;
        }

        return [builder.Uri];
    }

    private static bool SameUrlWithoutFragment(Uri left, Uri right)
    {
        return string.Equals(CanonicalUrlKey(left), CanonicalUrlKey(right), StringComparison.Ordinal);
    }

    private static string CanonicalUrlKey(Uri value)
    {
        UriBuilder builder = new(value)
        {
            Fragment = string.Empty,
            Host = value.Host.ToLowerInvariant(),
            Scheme = value.Scheme.ToLowerInvariant(),
        };

        return builder.Uri.AbsoluteUri;
    }
}
