/*
 * Decides whether an HTML document needs a replay bootstrap script and, if it does, inserts one as
 * the first child of its head. ShouldInject parses the text and declines when the options are
 * disabled, the context is not HTML, or an element already carries the configured id or marker
 * attribute. Inject runs that check first and then parses the text again, so the page is parsed
 * twice. CreateScript embeds camelCase JSON config in JavaScript that wraps fetch and
 * XMLHttpRequest.open, sending http(s) requests to the replay endpoint with the target address in
 * a "url" query parameter. Options are validated once in the constructor and kept unchanged.
 */
using System.Text.Json;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Owns optional replay bootstrap detection, injection, and generated script content.
/// </summary>
public sealed class MirrorReplayBootstrapPolicy
{
    /// <summary>
    /// Written on the injected script and checked by HasBootstrap, so a document carrying this
    /// attribute is not injected again, even when its id differs.
    /// </summary>
    private const string BootstrapMarkerAttribute = "data-soldalix-replay-bootstrap";

    /// <summary>
    /// Web defaults produce camelCase names, so SourceUrl becomes sourceUrl and ReplayEndpointPath
    /// becomes replayEndpointPath, matching what the script reads from config.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly MirrorReplayBootstrapOptions _options;

    /// <summary>
    /// Initializes a replay bootstrap policy.
    /// </summary>
    public MirrorReplayBootstrapPolicy(MirrorReplayBootstrapOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Whitespace-only values are rejected as well as empty ones, so later code can use both
        // options without checking them.
        if (string.IsNullOrWhiteSpace(options.ReplayEndpointPath))
        {
            throw new ArgumentException("Replay endpoint path cannot be empty.", nameof(options));
        }

        if (string.IsNullOrWhiteSpace(options.ScriptElementId))
        {
            throw new ArgumentException("Script element id cannot be empty.", nameof(options));
        }

        _options = options;
    }

    /// <summary>
    /// Returns true when HTML content should receive the replay bootstrap.
    /// </summary>
    public bool ShouldInject(MirrorRewriteContext context, string htmlText)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(htmlText);
        // A disabled policy or a non-HTML context returns before any parsing is done.
        if (!_options.Enabled || !IsHtml(context))
        {
            return false;
        }

        var document = new HtmlParser().ParseDocument(htmlText);
        // Every element is scanned, not only scripts, so any element with the id or the marker
        // blocks injection.
        return !HasBootstrap(document.All.OfType<IElement>());
    }

    /// <summary>
    /// Injects the replay bootstrap into HTML content when eligible.
    /// </summary>
    public string Inject(MirrorRewriteContext context, string htmlText)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(htmlText);
        // Because the injected script carries both the id and the marker, running Inject on its
        // own output returns that output unchanged.
        if (!ShouldInject(context, htmlText))
        {
            return htmlText;
        }

        // A fresh parse is needed because ShouldInject does not return its document.
        var document = new HtmlParser().ParseDocument(htmlText);
        var script = document.CreateElement("script");
        script.SetAttribute("id", _options.ScriptElementId);
        script.SetAttribute(BootstrapMarkerAttribute, "true");
        script.TextContent = CreateScript(context);

        // When the parser exposes no head, one is searched for under the root. If none exists, a
        // new head goes before the body, and it is appended to the root when the body is null.
        var head = document.Head ?? document.DocumentElement?.QuerySelector("head");
        if (head is null && document.DocumentElement is not null)
        {
            head = document.CreateElement("head");
            document.DocumentElement.InsertBefore(head, document.Body);
        }

        // The script goes first in its parent so the wrappers are installed before later scripts
        // run. The fallback order is head, then body, then root. With no root, nothing is
        // inserted.
        var parent = head ?? document.Body ?? document.DocumentElement;
        parent?.InsertBefore(script, parent.FirstChild);
        return HtmlDocumentSerialization.Serialize(document, htmlText);
    }

    /// <summary>
    /// Creates the bootstrap JavaScript for the provided document context.
    /// </summary>
    public string CreateScript(MirrorRewriteContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // BaseUrl falls back to the source URL when the context has none.
        var config = new BootstrapConfig(
            BaseUrl: (context.BaseUrl ?? context.SourceUrl).AbsoluteUri,
            SourceUrl: context.SourceUrl.AbsoluteUri,
            ReplayEndpointPath: NormalizeEndpointPath(_options.ReplayEndpointPath));
        var configJson = JsonSerializer.Serialize(config, JsonOptions);

        return $$"""
(function () {
  const config = {{configJson}};
  window.__SOLDALIX_REPLAY__ = Object.freeze(config);

  const toReplayUrl = function (input) {
    const raw = typeof input === "string" || input instanceof URL ? String(input) : input && input.url;
    if (!raw) {
      return input;
    }

    let target;
    try {
      const hasScheme = /^[a-zA-Z][a-zA-Z\d+.-]*:/.test(raw);
      // A relative request resolves as the page would resolve it live: against its base element,
      // itself taken from the original page address.
      const baseHref = document.querySelector("base[href]")?.getAttribute("href") || "";
      target = new URL(raw, hasScheme ? window.location.href : new URL(baseHref, config.sourceUrl));
    } catch {
      return input;
    }

    if (target.protocol !== "http:" && target.protocol !== "https:") {
      return input;
    }

    const replayBase = new URL(config.replayEndpointPath, window.location.origin);
    if (target.origin === replayBase.origin && target.pathname.startsWith(replayBase.pathname)) {
      return input;
    }

    replayBase.searchParams.set("url", target.href);
    return replayBase.href;
  };

  if (typeof window.fetch === "function") {
    const nativeFetch = window.fetch;
    window.fetch = function (input, init) {
      const replayUrl = toReplayUrl(input);
      if (typeof input === "object" && input !== null && "url" in input && replayUrl !== input) {
        return nativeFetch.call(this, new Request(replayUrl, input), init);
      }

      return nativeFetch.call(this, replayUrl, init);
    };
  }

  if (window.XMLHttpRequest && XMLHttpRequest.prototype.open) {
    const nativeOpen = XMLHttpRequest.prototype.open;
    XMLHttpRequest.prototype.open = function (method, url) {
      const args = Array.prototype.slice.call(arguments);
      args[1] = toReplayUrl(url);
      return nativeOpen.apply(this, args);
    };
  }
}());
""";
    }

    /// <summary>
    /// Returns true for content that can be represented as an HTML document.
    /// </summary>
    public static bool IsHtml(MirrorRewriteContext context)
    {
        // Any one test is enough: the page flag, an .html or .htm extension in any case, or a
        // content type containing "html" anywhere. For example, "application/xhtml+xml" also
        // matches. A null content type does not match.
        return context.IsPage ||
            string.Equals(Path.GetExtension(context.RelativePath), ".html", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetExtension(context.RelativePath), ".htm", StringComparison.OrdinalIgnoreCase) ||
            (context.ContentType?.Contains("html", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private bool HasBootstrap(IEnumerable<IElement> elements)
    {
        // The id is compared case-sensitively, but the marker value "true" matches in any case.
        return elements.Any(element =>
            string.Equals(element.Id, _options.ScriptElementId, StringComparison.Ordinal) ||
            string.Equals(element.GetAttribute(BootstrapMarkerAttribute), "true", StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeEndpointPath(string endpointPath)
    {
        // Makes the path root-relative with a trailing slash, e.g. "__soldalix/replay" becomes
        // "/__soldalix/replay/", so the script's prefix check matches whole segments.
        var normalized = endpointPath.StartsWith("/", StringComparison.Ordinal)
            ? endpointPath
            : "/" + endpointPath;
        // A path that already ends in a slash is returned unchanged, so normalizing it again gives
        // the same value.
        return normalized.EndsWith("/", StringComparison.Ordinal)
            ? normalized
            : normalized + "/";
    }

    /// <summary>
    /// Positional properties serialize in declaration order: baseUrl, sourceUrl,
    /// replayEndpointPath.
    /// </summary>
    private sealed record BootstrapConfig(
        string BaseUrl,
        string SourceUrl,
        string ReplayEndpointPath);
}
