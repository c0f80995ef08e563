/*
 * Serves response bodies saved by an earlier capture session so that mirroring can reuse them.
 * LoadAsync reads the capture manifest from the output directory, keeps only complete GET
 * responses with status 200 and a stored body, and indexes the newest one per absolute URL.
 * TryGetAsync then maps a URL to its body file under the manifest's body root and reads it.
 * GetReusableAssetReferences turns the non-HTML static entries into asset references. A missing
 * manifest yields an empty cache, so both lookups find nothing.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Serialization;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Reads successful byte-exact response bodies recorded by live capture sessions.
/// </summary>
internal sealed class CapturedResponseBodyCache
{
    private const string TrafficCaptureFileName = "traffic-capture.v1.json";

    /// <summary>
    /// These extensions mark a URL as a static asset when its content type does not; they are
    /// compared without regard to case.
    /// </summary>
    private static readonly string[] StaticAssetExtensions =
    [
        ".avif",
        ".css",
        ".eot",
        ".gif",
        ".ico",
        ".jpeg",
        ".jpg",
        ".js",
        ".mjs",
        ".mp3",
        ".mp4",
        ".otf",
        ".png",
        ".svg",
        ".ttf",
        ".wasm",
        ".wav",
        ".webm",
        ".webmanifest",
        ".webp",
        ".woff",
        ".woff2"
    ];

    private readonly IReadOnlyDictionary<string, CapturedHttpExchange> _exchangesByUrl;
    private readonly DirectoryInfo _bodyRoot;

    private CapturedResponseBodyCache(
        IReadOnlyDictionary<string, CapturedHttpExchange> exchangesByUrl,
        DirectoryInfo bodyRoot)
    {
        _exchangesByUrl = exchangesByUrl;
        _bodyRoot = bodyRoot;
    }

    /// <summary>Loads captured responses from a site output directory.</summary>
    public static async Task<CapturedResponseBodyCache> LoadAsync(
        DirectoryInfo cloneOutRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cloneOutRoot);

        var manifestFile = new FileInfo(Path.Combine(cloneOutRoot.FullName, TrafficCaptureFileName));

        if (!manifestFile.Exists)
        {
            return Empty(cloneOutRoot);
        }

        TrafficCaptureManifest manifest = await ManifestJson
            .ReadTrafficCaptureManifestAsync(manifestFile, cancellationToken)
            .ConfigureAwait(false);
        // Sorting newest first before grouping makes First() the latest capture of each URL. URLs
        // that differ only in letter case share one entry, since both the grouping and the
        // dictionary ignore case.
        IReadOnlyDictionary<string, CapturedHttpExchange> exchanges = manifest.Exchanges
            .Where(IsReusableGetResponse)
            .OrderByDescending(exchange => exchange.CapturedAtUtc)
            .GroupBy(exchange => exchange.Request.Url.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);

        return new CapturedResponseBodyCache(exchanges, manifest.BodyRoot);
    }

    /// <summary>Tries to read a body matching the URL's exact absolute URL.</summary>
    public async Task<MirrorHttpResponse?> TryGetAsync(
        Uri url,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(url);

        // Any missing link yields null: no entry for the URL, no body path, a path that resolves
        // outside the body root, or a file that no longer exists.
        if (!_exchangesByUrl.TryGetValue(url.AbsoluteUri, out CapturedHttpExchange? exchange) ||
            exchange.Response?.Body?.RelativePath is not { Length: > 0 } relativePath ||
            !TryResolveBodyFile(_bodyRoot, relativePath, out FileInfo bodyFile) ||
            !bodyFile.Exists)
        {
            return null;
        }

        byte[] body = await File.ReadAllBytesAsync(bodyFile.FullName, cancellationToken)
            .ConfigureAwait(false);
        // The manifest's content type wins; the raw content-type header is the fallback and may
        // still carry parameters such as charset.
        string? contentType = exchange.Response.ContentType ??
                              TryGetHeader(exchange.Response.Headers, "content-type");

        return new MirrorHttpResponse(
            body,
            contentType,
            exchange.Response.StatusCode,
            FromHarCache: true);
    }

    /// <summary>Returns stable static responses that can seed the downstream asset drain.</summary>
    public IReadOnlyList<AssetReference> GetReusableAssetReferences(Uri baseUrl)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);

        // Sorting by URL gives the same order for the same manifest, whatever the dictionary's
        // enumeration order.
        return _exchangesByUrl.Values
            .Where(exchange => IsReusableAssetResponse(exchange, baseUrl))
            .Select(exchange =>
            {
                Uri url = exchange.Request.Url;
                string? contentType = exchange.Response?.ContentType ??
                                      TryGetHeader(exchange.Response?.Headers ?? new Dictionary<string, string>(), "content-type");

                return new AssetReference(url, NormalizeContentType(contentType));
            })
            .OrderBy(asset => asset.Url.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static CapturedResponseBodyCache Empty(DirectoryInfo cloneOutRoot)
    {
        // An empty cache still points at an "http-bodies" folder inside the output root, though no
        // lookup ever reaches it.
        var bodyRoot = new DirectoryInfo(Path.Combine(cloneOutRoot.FullName, "http-bodies"));
        return new CapturedResponseBodyCache(
            new Dictionary<string, CapturedHttpExchange>(StringComparer.OrdinalIgnoreCase),
            bodyRoot);
    }

    /// <summary>
    /// Ranged requests and responses are rejected because their body holds only part of the
    /// resource, and only status 200 counts, so 206 and redirect responses are never reused.
    /// </summary>
    private static bool IsReusableGetResponse(CapturedHttpExchange exchange)
        => string.Equals(exchange.Request.Method, HttpMethod.Get.Method, StringComparison.OrdinalIgnoreCase) &&
           exchange.Response?.StatusCode is 200 &&
           !HasHeader(exchange.Request.Headers, "range") &&
           !HasHeader(exchange.Response.Headers, "content-range") &&
           exchange.Response.Body?.RelativePath is { Length: > 0 };

    private static bool IsReusableAssetResponse(CapturedHttpExchange exchange, Uri baseUrl)
    {
        // Navigations are pages, not assets, whether they are flagged on the request or marked by
        // its kind.
        if (exchange.Request.IsNavigation ||
            exchange.Request.Kind is HttpExchangeKind.Navigation)
        {
            return false;
        }

        string? contentType = exchange.Response?.ContentType ??
                              TryGetHeader(exchange.Response?.Headers ?? new Dictionary<string, string>(), "content-type");
        string normalizedContentType = NormalizeContentType(contentType);

        if (string.Equals(normalizedContentType, "text/html", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalizedContentType, "application/xhtml+xml", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Stylesheet requests qualify even with an unusual content type or extension.
        if (exchange.Request.Kind is HttpExchangeKind.Stylesheet)
        {
            return true;
        }

        // Otherwise either the content type or the URL extension must look static; for example,
        // "application/octet-stream" on "/f/app.woff2" qualifies by its extension.
        return IsStaticAssetContentType(normalizedContentType) ||
               IsStaticAssetExtension(exchange.Request.Url);
    }

    /// <summary>
    /// Matching is by substring or prefix, so "text/css" and "application/x-javascript" both pass,
    /// as do all image, font, video and audio types.
    /// </summary>
    private static bool IsStaticAssetContentType(string? contentType)
        => !string.IsNullOrWhiteSpace(contentType) &&
           (contentType.Contains("css", StringComparison.OrdinalIgnoreCase) ||
            contentType.Contains("javascript", StringComparison.OrdinalIgnoreCase) ||
            contentType.Contains("ecmascript", StringComparison.OrdinalIgnoreCase) ||
            contentType.Equals("application/wasm", StringComparison.OrdinalIgnoreCase) ||
            contentType.Equals("application/manifest+json", StringComparison.OrdinalIgnoreCase) ||
            contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
            contentType.StartsWith("font/", StringComparison.OrdinalIgnoreCase) ||
            contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ||
            contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase));

    private static bool IsStaticAssetExtension(Uri url)
    {
        string extension = Path.GetExtension(url.AbsolutePath);
        return StaticAssetExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    private static string? NormalizeContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return null;
        }

        // Parameters after the first ';' are dropped and the rest is lower-cased: "Text/CSS;
        // charset=utf-8" becomes "text/css". A value that is empty before the ';' yields null.
        string value = contentType.Split(';', 2)[0].Trim();
        return value.Length == 0 ? null : value.ToLowerInvariant();
    }

    private static bool HasHeader(IReadOnlyDictionary<string, string> headers, string name)
    {
        // Header names are compared case-insensitively by scanning, without relying on the
        // dictionary's own comparer.
        foreach (KeyValuePair<string, string> header in headers)
        {
            if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryResolveBodyFile(
        DirectoryInfo bodyRoot,
        string relativePath,
        out FileInfo bodyFile)
    {
        bodyFile = null!;
        // Manifest paths use '/', which is converted to the local separator before combining.
        string localRelativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var candidates = new List<string>
        {
            Path.GetFullPath(Path.Combine(bodyRoot.FullName, localRelativePath))
        };

        // The candidate under the parent covers paths that already start with the body folder's
        // name. With root "/out/bodies", "bodies/a.bin" tries "/out/bodies/bodies/a.bin" and then
        // "/out/bodies/a.bin".
        if (bodyRoot.Parent is not null)
        {
            candidates.Add(Path.GetFullPath(Path.Combine(bodyRoot.Parent.FullName, localRelativePath)));
        }

        // The trailing separator keeps a sibling such as "/out/bodies2" from passing the prefix
        // check, and the same check drops paths that escape the root through "..".
        string root = Path.GetFullPath(bodyRoot.FullName)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                      Path.DirectorySeparatorChar;
        string[] existingCandidates = candidates
            .Where(path => path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // An existing file is preferred; otherwise the first in-root candidate is returned, and
        // the caller's Exists check decides.
        string? resolved = existingCandidates.FirstOrDefault(File.Exists) ?? existingCandidates.FirstOrDefault();

        if (resolved is null)
        {
            return false;
        }

        bodyFile = new FileInfo(resolved);
        return true;
    }

    private static string? TryGetHeader(IReadOnlyDictionary<string, string> headers, string name)
    {
        foreach (KeyValuePair<string, string> header in headers)
        {
            if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return header.Value;
            }
        }

        return null;
    }
}
