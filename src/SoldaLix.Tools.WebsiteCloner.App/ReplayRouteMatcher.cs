/*
 * Resolves an incoming replay request to one captured HTTP exchange. It first tries the replay
 * manifest's route rules, strongest kind first, and then falls back to scanning the raw captured
 * traffic in capture order. Each rule is checked twice: once against the URL of the exchange it
 * names, then against the incoming request. The fallback accepts exact URLs, equal path and query,
 * queries that differ only in ignorable or compatible keys, and static assets whose file names
 * differ only by a hex content hash. All helpers are static and stateless; the only shared state
 * is the two manifests and the id lookup built once in the constructor.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed class ReplayRouteMatcher
{
    private readonly ReplayManifest _replayManifest;
    private readonly TrafficCaptureManifest _trafficManifest;
    /// <summary>
    /// Index of captured exchanges by their ordinal, case-sensitive Id, used to resolve each
    /// route's ExchangeId without scanning the traffic list.
    /// </summary>
    private readonly IReadOnlyDictionary<string, CapturedHttpExchange> _exchangesById;

    public ReplayRouteMatcher(ReplayManifest replayManifest, TrafficCaptureManifest trafficManifest)
    {
        ArgumentNullException.ThrowIfNull(replayManifest);
        ArgumentNullException.ThrowIfNull(trafficManifest);

        _replayManifest = replayManifest;
        _trafficManifest = trafficManifest;
        // ToDictionary throws if two captured exchanges share an Id, so construction fails on a
        // manifest with duplicate ids.
        _exchangesById = trafficManifest.Exchanges.ToDictionary(exchange => exchange.Id, StringComparer.Ordinal);
    }

    public ReplayRouteMatch? Match(ReplayRouteMatchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null or blank method is treated as GET, so a request without a method can still hit
        // GET routes and exchanges.
        var normalizedMethod = NormalizeMethod(request.Method);
        // Body-hash rules (400) are tried before URL (300), path-and-query (200) and route-pattern
        // (100) rules. OrderByDescending is stable, so rules of equal kind keep their manifest
        // order and the first one that matches wins.
        foreach (var route in _replayManifest.Routes.OrderByDescending(Specificity))
        {
            // A rule is skipped if its method differs, if its exchange id is not in the traffic
            // manifest, or if its pattern does not describe that exchange's own captured URL.
            if (!string.Equals(route.Method, normalizedMethod, StringComparison.OrdinalIgnoreCase) ||
                !_exchangesById.TryGetValue(route.ExchangeId, out var exchange) ||
                !RouteExchangeMatchesRule(route, exchange))
            {
                continue;
            }

            if (MatchesRoute(route, request, exchange))
            {
                return new ReplayRouteMatch(route, exchange);
            }
        }

        // Fallback for requests no rule covers. Exchanges without a captured response are skipped,
        // since there would be nothing to replay.
        foreach (var exchange in _trafficManifest.Exchanges)
        {
            if (exchange.Response is null ||
                !string.Equals(exchange.Request.Method, normalizedMethod, StringComparison.OrdinalIgnoreCase) ||
                !MatchesCapturedRequest(exchange, request))
            {
                continue;
            }

            // Synthesises a URL rule for the hit so callers always get a route and an exchange,
            // whichever path produced the match.
            var route = new ReplayRouteRule(
                "traffic-direct",
                ReplayMatchKind.Url,
                normalizedMethod,
                CanonicalAbsoluteUrl(exchange.Request.Url),
                exchange.Id);

            return new ReplayRouteMatch(route, exchange);
        }

        // Null means neither a rule nor any captured exchange fits the request.
        return null;
    }

    /// <summary>
    /// Checks a rule against the URL recorded on its own exchange rather than the incoming request.
    /// Body-hash rules check only the URL side here; the hash is compared later in
    /// MatchesBodyHashRoute. Unknown kinds never match.
    /// </summary>
    private static bool RouteExchangeMatchesRule(ReplayRouteRule route, CapturedHttpExchange exchange)
    {
        return route.MatchKind switch
        {
            ReplayMatchKind.BodyHashUrl => MatchesPathOrUrl(route.Pattern, exchange.Request.Url),
            ReplayMatchKind.Url => string.Equals(
                CanonicalAbsoluteUrl(exchange.Request.Url),
                route.Pattern,
                StringComparison.Ordinal),
            ReplayMatchKind.PathAndQuery => string.Equals(
                PathAndQuery(exchange.Request.Url),
                route.Pattern,
                StringComparison.Ordinal),
            ReplayMatchKind.RoutePattern => MatchesRoutePattern(route.Pattern, exchange.Request.Url),
            _ => false
        };
    }

    private static bool MatchesCapturedRequest(CapturedHttpExchange exchange, ReplayRouteMatchRequest request)
    {
        // When the capture recorded a body hash, the request must carry the same hash, compared
        // case-insensitively. A capture without a hash places no constraint on the request body.
        var capturedHash = exchange.Request.Body?.Sha256Hash;
        if (!string.IsNullOrEmpty(capturedHash) &&
            !string.Equals(request.BodySha256Hash, capturedHash, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The alternatives are tried from strictest to loosest: canonical absolute URL, then path
        // and query only (so host and scheme may differ), then compatible query, then hashed-asset
        // file name.
        return string.Equals(
                   CanonicalAbsoluteUrl(exchange.Request.Url),
                   CanonicalAbsoluteUrl(request.Url),
                   StringComparison.Ordinal) ||
               string.Equals(
                   PathAndQuery(exchange.Request.Url),
                   PathAndQuery(request.Url),
                   StringComparison.Ordinal) ||
               MatchesCompatibleQuery(exchange, request) ||
               MatchesEquivalentAsset(exchange, request.Url);
    }

    /// <summary>
    /// Requires the same path, compared case-sensitively. Query differences are then tolerated only
    /// under the rules below.
    /// </summary>
    private static bool MatchesCompatibleQuery(CapturedHttpExchange exchange, ReplayRouteMatchRequest request)
    {
        if (!string.Equals(
                exchange.Request.Url.AbsolutePath,
                request.Url.AbsolutePath,
                StringComparison.Ordinal))
        {
            return false;
        }

        // With a recorded body hash, the request must carry that hash and have the same query once
        // volatile keys are dropped on both sides.
        var capturedHash = exchange.Request.Body?.Sha256Hash;
        if (!string.IsNullOrWhiteSpace(capturedHash) &&
            string.Equals(capturedHash, request.BodySha256Hash, StringComparison.OrdinalIgnoreCase) &&
            SameQueryAfterRemovingVolatileKeys(exchange.Request.Url, request.Url))
        {
            return true;
        }

        // A captured body with no usable hash, or a hash that did not match, ends the check here.
        // The looser key-by-key comparison below applies only to body-less captures.
        if (exchange.Request.Body is not null)
        {
            return false;
        }

        var captured = ParseQuery(exchange.Request.Url);
        var runtime = ParseQuery(request.Url);
        // Identity keys such as id or slug must agree on both sides. For example, captured id=5
        // against requested id=6 rejects the match, and so does an id present on only one side.
        if (HasIdentityConflict(exchange.Request.Url, request.Url, captured, runtime))
        {
            return false;
        }

        // Every non-volatile request key must exist in the capture with compatible values. Extra
        // keys that appear only in the capture are allowed.
        foreach (var (key, runtimeValues) in runtime)
        {
            if (IsVolatileQueryKey(key, request.Url))
            {
                continue;
            }

            if (!captured.TryGetValue(key, out var capturedValues) ||
                !QueryValuesCompatible(key, capturedValues, runtimeValues))
            {
                return false;
            }
        }

        // The request must have parsed at least one query pair, volatile ones included. A request
        // with no query string therefore does not match through this route.
        return runtime.Count > 0;
    }

    /// <summary>
    /// Matches cache-busted asset names. For example, a captured app.1a2b3c4d.js and a requested
    /// app.9f8e7d6c.js both normalise to app.js. At least one of the two names must actually have
    /// lost a hash suffix. Only file names are compared, so the directories may differ.
    /// </summary>
    private static bool MatchesEquivalentAsset(CapturedHttpExchange exchange, Uri requestUrl)
    {
        if (!IsAssetLike(exchange.Response))
        {
            return false;
        }

        var capturedFileName = Path.GetFileName(exchange.Request.Url.AbsolutePath);
        var requestFileName = Path.GetFileName(requestUrl.AbsolutePath);
        var capturedNoHash = NormalizeHashedFileName(capturedFileName);
        var requestNoHash = NormalizeHashedFileName(requestFileName);
        return (!string.Equals(capturedFileName, capturedNoHash, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(requestFileName, requestNoHash, StringComparison.OrdinalIgnoreCase)) &&
               capturedNoHash.Length > 0 &&
               string.Equals(capturedNoHash, requestNoHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing response or content type yields an empty string and so never counts as an asset.
    /// </summary>
    private static bool IsAssetLike(CapturedHttpResponse? response)
    {
        var contentType = response?.ContentType ?? string.Empty;
        return contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("font", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("javascript", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("css", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("octet-stream", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips a hex suffix just before the extension. For example, in app.1a2b3c4d.js the extension
    /// is .js, the stem app.1a2b3c4d has its last dot at index 3, and the suffix 1a2b3c4d is hex,
    /// which gives app.js. Names without an extension, or without a second dot, come back
    /// unchanged.
    /// </summary>
    private static string NormalizeHashedFileName(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(extension))
        {
            return fileName;
        }

        var withoutExtension = Path.GetFileNameWithoutExtension(fileName);
        var lastDot = withoutExtension.LastIndexOf('.');
        if (lastDot >= 0)
        {
            var suffix = withoutExtension[(lastDot + 1)..];
            if (IsHexHash(suffix))
            {
                withoutExtension = withoutExtension[..lastDot];
            }
        }

        return withoutExtension + extension;
    }

    /// <summary>
    /// At least eight hex digits, in either case. An all-decimal suffix such as 12345678 also
    /// qualifies.
    /// </summary>
    private static bool IsHexHash(string value)
    {
        return value.Length >= 8 && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Each URL's volatile keys are judged against that URL itself, so endpoint-specific keys are
    /// dropped only on URLs belonging to that endpoint.
    /// </summary>
    private static bool SameQueryAfterRemovingVolatileKeys(Uri left, Uri right)
    {
        var leftQuery = ParseQuery(left)
            .Where(pair => !IsVolatileQueryKey(pair.Key, left))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var rightQuery = ParseQuery(right)
            .Where(pair => !IsVolatileQueryKey(pair.Key, right))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        return QueryDictionariesEqual(leftQuery, rightQuery);
    }

    /// <summary>
    /// Equal key counts, plus every left key present on the right with compatible values, together
    /// make the two key sets identical.
    /// </summary>
    private static bool QueryDictionariesEqual(
        IReadOnlyDictionary<string, IReadOnlyList<string>> left,
        IReadOnlyDictionary<string, IReadOnlyList<string>> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        foreach (var (key, leftValues) in left)
        {
            if (!right.TryGetValue(key, out var rightValues) ||
                !QueryValuesCompatible(key, leftValues, rightValues))
            {
                return false;
            }
        }

        return true;
    }

    private static bool HasIdentityConflict(
        Uri capturedUrl,
        Uri requestUrl,
        IReadOnlyDictionary<string, IReadOnlyList<string>> capturedQuery,
        IReadOnlyDictionary<string, IReadOnlyList<string>> requestQuery)
    {
        foreach (var key in capturedQuery.Keys.Concat(requestQuery.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Keys that are not identity keys are ignored. So are identity keys treated as
            // volatile for either URL, such as id on the init endpoint handled by
            // IsEndpointVolatileQueryKey.
            if (!IsIdentityQueryKey(key) ||
                IsVolatileQueryKey(key, capturedUrl) ||
                IsVolatileQueryKey(key, requestUrl))
            {
                continue;
            }

            if (!capturedQuery.TryGetValue(key, out var captured) ||
                !requestQuery.TryGetValue(key, out var requested) ||
                !QueryValuesCompatible(key, captured, requested))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Language keys match when their comma-separated tokens overlap. For example, lang=en,fr is
    /// compatible with lang=FR. Any other key needs the same multiset of values, ignoring order and
    /// case. For example, [b, a] matches [A, b], but [a] does not match [a, a].
    /// </summary>
    private static bool QueryValuesCompatible(
        string key,
        IReadOnlyList<string> left,
        IReadOnlyList<string> right)
    {
        if (IsLanguageQueryKey(key))
        {
            return SplitQueryTokens(left).Intersect(SplitQueryTokens(right), StringComparer.OrdinalIgnoreCase).Any();
        }

        return left.Count == right.Count &&
               left.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                   .SequenceEqual(right.OrderBy(value => value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trimming plus RemoveEmptyEntries already drops blank tokens, so the Where filter never
    /// removes anything further.
    /// </summary>
    private static IEnumerable<string> SplitQueryTokens(IEnumerable<string> values)
    {
        return values
            .SelectMany(value => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Where(value => value.Length > 0);
    }

    /// <summary>
    /// Keys commonly used as cache busters or timestamps, plus keys that are volatile only for
    /// particular endpoints when a URL is given.
    /// </summary>
    private static bool IsVolatileQueryKey(string key, Uri? url = null)
    {
        return string.Equals(key, "rnd", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "_", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "t", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "ts", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "timestamp", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "cachebuster", StringComparison.OrdinalIgnoreCase) ||
               IsEndpointVolatileQueryKey(key, url);
    }

    /// <summary>
    /// Without a URL, no endpoint-specific key applies.
    /// </summary>
    private static bool IsEndpointVolatileQueryKey(string key, Uri? url)
    {
        if (url is null)
        {
            return false;
        }

        if (IsFirestoreListenChannel(url))
        {
            return string.Equals(key, "gsessionid", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(key, "RID", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(key, "SID", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(key, "t", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(key, "zx", StringComparison.OrdinalIgnoreCase);
        }

        // Outside the listen channel, only one fixed host's account init endpoint,
        // /api/public/v1/accounts/…/init, has extra volatile keys.
        if (!string.Equals(url.Host, "app.chaport.com", StringComparison.OrdinalIgnoreCase) ||
            !url.AbsolutePath.StartsWith("/api/public/v1/accounts/", StringComparison.OrdinalIgnoreCase) ||
            !url.AbsolutePath.EndsWith("/init", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(key, "id", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "token", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lets listen-channel requests match even though session, request counter and random keys
    /// change on every connection. Both URLs must be that channel.
    /// </summary>
    private static bool MatchesCompatibleFirestoreListenChannel(Uri capturedUrl, Uri requestUrl)
    {
        if (!IsFirestoreListenChannel(capturedUrl) || !IsFirestoreListenChannel(requestUrl))
        {
            return false;
        }

        return SameQueryAfterRemovingVolatileKeys(capturedUrl, requestUrl);
    }

    private static bool IsFirestoreListenChannel(Uri url)
    {
        return string.Equals(url.Host, "firestore.googleapis.com", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(url.AbsolutePath, "/google.firestore.v1.Firestore/Listen/channel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keys whose value selects which resource is returned, so a difference in them must block a
    /// loose match.
    /// </summary>
    private static bool IsIdentityQueryKey(string key)
    {
        return string.Equals(key, "id", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "gid", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "gallery_id", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "galleryId", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "slug", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "site", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "model_id", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLanguageQueryKey(string key)
    {
        return string.Equals(key, "lang", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "langs", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "language", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "languages", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a case-insensitive key map that keeps repeated keys in order. For example,
    /// ?a=1&amp;a=2&amp;b gives a:[1,2] and b:[""]. A pair without an = gets an empty value.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> ParseQuery(Uri url)
    {
        var raw = url.Query.TrimStart('?');
        var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (raw.Length == 0)
        {
            return new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        }

        foreach (var pair in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.Split('=', 2);
            // Plus signs become spaces before unescaping, so an encoded %2B still decodes to a
            // literal plus.
            var key = Uri.UnescapeDataString(split[0].Replace('+', ' '));
            var value = split.Length == 2 ? Uri.UnescapeDataString(split[1].Replace('+', ' ')) : string.Empty;
            if (!values.TryGetValue(key, out var list))
            {
                list = [];
                values[key] = list;
            }

            list.Add(value);
        }

        return values.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<string>)pair.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the incoming request against a rule that has already passed RouteExchangeMatchesRule.
    /// URL rules also accept a compatible listen-channel request whose session keys differ.
    /// </summary>
    private static bool MatchesRoute(
        ReplayRouteRule route,
        ReplayRouteMatchRequest request,
        CapturedHttpExchange exchange)
    {
        return route.MatchKind switch
        {
            ReplayMatchKind.BodyHashUrl => MatchesBodyHashRoute(route, request, exchange),
            ReplayMatchKind.Url => string.Equals(
                CanonicalAbsoluteUrl(request.Url),
                route.Pattern,
                StringComparison.Ordinal) ||
                MatchesCompatibleFirestoreListenChannel(exchange.Request.Url, request.Url),
            ReplayMatchKind.PathAndQuery => string.Equals(
                PathAndQuery(request.Url),
                route.Pattern,
                StringComparison.Ordinal),
            ReplayMatchKind.RoutePattern => MatchesRoutePattern(route.Pattern, request.Url),
            _ => false
        };
    }

    private static bool MatchesBodyHashRoute(
        ReplayRouteRule route,
        ReplayRouteMatchRequest request,
        CapturedHttpExchange exchange)
    {
        // string.Equals treats two nulls as equal. A request without a body hash therefore matches
        // an exchange whose body is absent or unhashed.
        var hashMatches = string.Equals(
            request.BodySha256Hash,
            exchange.Request.Body?.Sha256Hash,
            StringComparison.OrdinalIgnoreCase);

        if (MatchesPathOrUrl(route.Pattern, request.Url) && hashMatches)
        {
            return true;
        }

        return hashMatches && MatchesCompatibleFirestoreListenChannel(exchange.Request.Url, request.Url);
    }

    private static bool MatchesPathOrUrl(string pattern, Uri requestUrl)
    {
        // An absolute pattern is compared as a canonical URL. Anything else is compared to path
        // and query, case-sensitively; a pattern starting with a slash is a path, though it parses
        // as an absolute file URI on Linux and macOS.
        if (!pattern.StartsWith('/') && Uri.TryCreate(pattern, UriKind.Absolute, out var patternUrl))
        {
            return string.Equals(
                CanonicalAbsoluteUrl(requestUrl),
                CanonicalAbsoluteUrl(patternUrl),
                StringComparison.Ordinal);
        }

        return string.Equals(PathAndQuery(requestUrl), pattern, StringComparison.Ordinal);
    }

    /// <summary>
    /// Any query part of the pattern is ignored, and leading or trailing slashes do not count. For
    /// example, /users/{id}?x=1 matches /users/42/, because both reduce to two segments and {id}
    /// accepts 42. Literal segments compare case-sensitively.
    /// </summary>
    private static bool MatchesRoutePattern(string pattern, Uri requestUrl)
    {
        var trimmedPattern = pattern.Split('?', 2)[0].Trim('/');
        var actualPath = requestUrl.AbsolutePath.Trim('/');
        var patternSegments = trimmedPattern.Length == 0
            ? Array.Empty<string>()
            : trimmedPattern.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var actualSegments = actualPath.Length == 0
            ? Array.Empty<string>()
            : actualPath.Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Parameters match exactly one segment, so the segment counts must be equal.
        if (patternSegments.Length != actualSegments.Length)
        {
            return false;
        }

        for (var index = 0; index < patternSegments.Length; index++)
        {
            var patternSegment = patternSegments[index];
            var actualSegment = actualSegments[index];
            if (!IsRouteParameter(patternSegment) &&
                !string.Equals(patternSegment, actualSegment, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A segment wrapped in braces, including the empty {}, is a parameter.
    /// </summary>
    private static bool IsRouteParameter(string segment)
    {
        return segment.Length >= 2 && segment[0] == '{' && segment[^1] == '}';
    }

    /// <summary>
    /// Higher values are tried first by Match. Unknown kinds get 0 and so come last.
    /// </summary>
    private static int Specificity(ReplayRouteRule route)
    {
        return route.MatchKind switch
        {
            ReplayMatchKind.BodyHashUrl => 400,
            ReplayMatchKind.Url => 300,
            ReplayMatchKind.PathAndQuery => 200,
            ReplayMatchKind.RoutePattern => 100,
            _ => 0
        };
    }

    /// <summary>
    /// An empty path and query is mapped to "/", so it compares equal to a rule pattern of "/".
    /// </summary>
    private static string PathAndQuery(Uri url)
    {
        return string.IsNullOrEmpty(url.PathAndQuery) ? "/" : url.PathAndQuery;
    }

    /// <summary>
    /// Lower-cases the scheme and host and drops the fragment, leaving the path and query as they
    /// are. These strings are the form that URL rule patterns are compared against.
    /// </summary>
    private static string CanonicalAbsoluteUrl(Uri url)
    {
        return new UriBuilder(url)
        {
            Scheme = url.Scheme.ToLowerInvariant(),
            Host = url.Host.ToLowerInvariant(),
            Fragment = string.Empty,
        }.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Returns the method trimmed and upper-cased, for example " post " becomes POST.
    /// </summary>
    private static string NormalizeMethod(string method)
    {
        return string.IsNullOrWhiteSpace(method) ? "GET" : method.Trim().ToUpperInvariant();
    }
}
