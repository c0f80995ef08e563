/*
 * Rewrites captured HTML, CSS and JavaScript so that the references inside them point at files in
 * a local mirror. RewriteAsync works out the kind of content from the context, decodes it, and
 * hands the text to RewriteHtml, RewriteCss or RewriteJavaScript; any other payload passes through
 * untouched. RewriteHtml parses a DOM and removes runtime state left behind by a browser capture.
 * It then adds per-site style overrides and sends attributes, inline styles, style elements and
 * inline scripts through the CSS, JavaScript, JSON and import-map rewriters. Each URL found that
 * way ends up in RewriteReference, which resolves it against the source URL and uses the context's
 * known page and asset tables to map it to a path relative to the file being written. The class
 * holds no mutable state, and every member except RewriteAsync is static.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

public sealed partial class MirrorContentRewriter : IMirrorContentRewriter
{
    /// <summary>
    /// Each injected style pairs an element id with its rule text. The id is checked before
    /// inserting, so running a page through RewriteHtml again adds no second copy.
    /// </summary>
    private const string ShikiLineHeightStyleId = "soldalix-shiki-line-height-style";
    private const string ShikiLineHeightStyle =
        ".shiki .line{line-height:24px!important}";

    private const string AppScreensBentoHeightStyleId = "soldalix-appscreens-bento-height-style";
    private const string AppScreensBentoHeightStyle =
        ".card.bento-card>.h-full,.bento-card>.h-full{height:auto!important;min-height:0!important}";

    private const string ProxymanWorkspaceHeightStyleId = "soldalix-proxyman-workspace-height-style";
    private const string ProxymanWorkspaceHeightStyle =
        "#workspace-faq.h-full,#faq.h-full,section.px-6.py-24 .w-full.h-full,section.body-font .w-full.h-full.mt-10,section.body-font .w-full.h-full.my-20{height:auto!important;min-height:0!important}";

    private const string AscCliProseCodeLineHeightStyleId = "soldalix-asccli-prose-code-line-height-style";
    private const string AscCliProseCodeLineHeightStyle =
        ".prose pre code{line-height:inherit!important;font-size:inherit!important}";

    private const string HelmVideoPosterStyleId = "soldalix-helm-video-poster-style";
    private const string HelmVideoPosterStyle =
        "video[src*=\"helm-website/videos/\"]{filter:brightness(0)!important;background:#000!important}";
    /// <summary>
    /// The script repeats the id and rule text of AppScreensBentoHeightStyleId and
    /// AppScreensBentoHeightStyle, so the server-inserted element and the one the script creates
    /// are the same node. It re-applies the rule on DOMContentLoaded, after 0 to 2500 ms timers,
    /// and on every DOM mutation. As a result the rule returns if page code removes the element or
    /// changes its text.
    /// </summary>
    private const string AppScreensBentoHeightScript = """
(function () {
  const styleId = "soldalix-appscreens-bento-height-style";
  const css = ".card.bento-card>.h-full,.bento-card>.h-full{height:auto!important;min-height:0!important}";
  const ensureStyle = function () {
    let style = document.getElementById(styleId);
    if (!style) {
      style = document.createElement("style");
      style.id = styleId;
      style.setAttribute("data-soldalix-appscreens-bento-height", "true");
      (document.head || document.documentElement).appendChild(style);
    }

    if (style.textContent !== css) {
      style.textContent = css;
    }
  };

  ensureStyle();
  if (document.readyState === "loading") {
    document.addEventListener("DOMContentLoaded", ensureStyle, { once: true });
  }

  [0, 100, 500, 1000, 2500].forEach(function (delay) {
    window.setTimeout(ensureStyle, delay);
  });

  if (window.MutationObserver) {
    new MutationObserver(ensureStyle).observe(document.documentElement, { childList: true, subtree: true });
  }
}());
""";

    /// <summary>
    /// The BOM flag is off, so rewritten output never begins with a byte-order mark.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// href and action are treated as page links unless ContentTypeHintForHref gives the element a
    /// type. All four attribute sets compare names case-insensitively.
    /// </summary>
    private static readonly HashSet<string> PageReferenceAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "href",
        "action"
    };
    /// <summary>
    /// These attributes are always rewritten as assets, never as pages. Lazy-loading variants are
    /// included so their URLs point into the mirror as well.
    /// </summary>
    private static readonly HashSet<string> AssetReferenceAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "src",
        "poster",
        "data-src",
        "data-lazy-src",
        "data-original",
        "data-image",
        "data-poster",
        "data-bg",
        "data-bg-hidpi"
    };
    /// <summary>
    /// These values hold comma-separated candidate lists and go through RewriteSrcset rather than
    /// RewriteReference.
    /// </summary>
    private static readonly HashSet<string> SrcsetAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "srcset",
        "data-srcset",
        "data-lazy-srcset"
    };
    /// <summary>
    /// These values are CSS text that may contain url(...) tokens, so the whole value goes through
    /// RewriteCss.
    /// </summary>
    private static readonly HashSet<string> CssValueAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "data-bg-multi",
        "data-bg-multi-hidpi"
    };

    /// <summary>
    /// Content is decoded in the charset its content type names, UTF-8 when it names none, and
    /// re-encoded as UTF-8 without a BOM. Any other type is returned as the same array.
    /// </summary>
    public ValueTask<byte[]> RewriteAsync(MirrorRewriteContext context, byte[] content, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before any work; the rewrite that follows is synchronous
        // and cannot be interrupted.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(content);

        cancellationToken.ThrowIfCancellationRequested();

        // HTML is tested first, so a page flag or a content type containing "html" wins over a
        // .css or .js extension.
        if (IsHtml(context))
        {
            string rewritten = RewriteHtml(ContentEncoding(context.ContentType).GetString(content), context);
            return ValueTask.FromResult(Utf8.GetBytes(rewritten));
        }

        if (IsCss(context))
        {
            string rewritten = RewriteCss(ContentEncoding(context.ContentType).GetString(content), context);
            return ValueTask.FromResult(Utf8.GetBytes(rewritten));
        }

        if (IsJavaScript(context))
        {
            string rewritten = RewriteJavaScript(ContentEncoding(context.ContentType).GetString(content), context);
            return ValueTask.FromResult(Utf8.GetBytes(rewritten));
        }

        // No copy is made: the caller receives the same array it passed in.
        return ValueTask.FromResult(content);
    }

    /// <summary>
    /// The charset that a content type names, so text served in a single-byte charset keeps its
    /// characters; UTF-8 when it names none or one that is not known here.
    /// </summary>
    internal static Encoding ContentEncoding(string? contentType)
    {
        // Surrounding quotes are trimmed, so charset="iso-8859-1" is looked up as iso-8859-1. A
        // null or unparsable content type skips straight to UTF-8.
        if (MediaTypeHeaderValue.TryParse(contentType, out var mediaType) && !string.IsNullOrWhiteSpace(mediaType.CharSet))
        {
            var charset = mediaType.CharSet.Trim('"');
            try
            {
                // The code-pages provider returns null for names it does not hold, such as utf-8,
                // and Encoding.GetEncoding then handles those. An unknown name throws
                // ArgumentException, which is caught so the method falls back to UTF-8.
                return CodePagesEncodingProvider.Instance.GetEncoding(charset) ?? Encoding.GetEncoding(charset);
            }
            catch (ArgumentException)
            {
            }
        }

        return Utf8;
    }

    public static string RewriteHtml(string htmlText, MirrorRewriteContext context)
    {
        ArgumentNullException.ThrowIfNull(htmlText);
        ArgumentNullException.ThrowIfNull(context);

        HtmlParser parser = new();
        // The BOM is removed only for parsing. The unmodified htmlText is still handed to the
        // serializer at the end.
        IHtmlDocument document = parser.ParseDocument(StripLeadingBom(htmlText));

        // ToArray takes a snapshot first, because removing nodes while the live query is being
        // enumerated would skip elements.
        foreach (IElement scriptElement in document.QuerySelectorAll("script").Where(IsTransientCapturedScript).ToArray())
        {
            scriptElement.Remove();
        }

        // Module boot scripts are removed only when the caller asks for it and a framework
        // snapshot is already rendered into the markup. Otherwise the page keeps its scripts.
        if (context.DisableHydration && HasServerRenderedHydrationSnapshot(document))
        {
            foreach (IElement scriptElement in document.QuerySelectorAll("script").Where(IsHydrationBootScript).ToArray())
            {
                scriptElement.Remove();
            }
        }

        // These cleanups and style injections run before attribute rewriting. Their edits, and any
        // elements they insert, then pass through the same URL rewriting as the rest of the DOM.
        RemoveCapturedControllerBindings(document);
        RemoveSerializedHiddenInitializerState(document);
        RemoveCapturedNavbarBrandRuntimeState(document);
        RemoveCapturedFullHeightLogoSliderState(document);
        RemoveCapturedOverlayRuntimeState(document);
        NormalizeSquarespaceGalleryRuntimeMarkup(document);
        NormalizeSquarespacePopupOverlayBehavior(document, context);
        RemoveCapturedSquarespaceRuntimeArtifacts(document);
        NormalizeAppScreensBentoCardHeights(document, context);
        NormalizeProxymanWorkspaceFullHeight(document, context);
        NormalizeAscCliProseCodeLineHeight(document, context);
        NormalizeHelmVideoPosterFrames(document, context);
        NormalizeShikiCodeLineHeight(document);

        // Every element is visited once. RewriteElementAttributes rewrites URL attributes and
        // promotes lazy sources, and non-empty inline styles are then handled as CSS.
        foreach (IElement element in document.All)
        {
            RewriteElementAttributes(element, context);
            var inlineStyle = element.GetAttribute("style");
            if (!string.IsNullOrWhiteSpace(inlineStyle))
            {
                element.SetAttribute("style", RewriteCss(inlineStyle, context));
            }
        }

        // This must run after the attribute loop. The loop copies data-src into src, and this step
        // removes src again on the deferred images it targets.
        NormalizeSquarespaceLazyImageSources(document);

        foreach (IElement styleElement in document.QuerySelectorAll("style"))
        {
            styleElement.TextContent = RewriteCss(styleElement.TextContent, context);
        }

        // Style and script bodies are rewritten last, after the popup settings inside script text
        // have already been edited.
        foreach (IElement scriptElement in document.QuerySelectorAll("script"))
        {
            if (ShouldRewriteInlineScript(scriptElement))
            {
                scriptElement.TextContent = RewriteInlineScript(scriptElement, context);
            }
        }

        return HtmlDocumentSerialization.Serialize(document, htmlText);
    }

    private static void NormalizeSquarespaceLazyImageSources(IDocument document)
    {
        // The method applies only to pages carrying the markers that HasSquarespaceRuntime looks
        // for.
        if (!HasSquarespaceRuntime(document))
        {
            return;
        }

        foreach (IElement image in document.QuerySelectorAll("img[data-load=\"false\"][data-src]").ToArray())
        {
            // Eager or high-priority images keep their src so they still render without the lazy
            // loader; the other deferred images lose src, srcset and sizes.
            if (string.Equals(image.GetAttribute("loading"), "eager", StringComparison.OrdinalIgnoreCase)
                || string.Equals(image.GetAttribute("fetchpriority"), "high", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            image.RemoveAttribute("src");
            image.RemoveAttribute("srcset");
            image.RemoveAttribute("sizes");
        }
    }

    private static void NormalizeSquarespacePopupOverlayBehavior(IDocument document, MirrorRewriteContext context)
    {
        // Scripts are edited only if their text contains both popupOverlaySettings and timerDelay.
        // On the root page the timer becomes 1000 ms; on every other page the timer, scroll and
        // all-pages triggers are switched off.
        bool isRootPage = IsRootPage(context);
        foreach (IElement scriptElement in document.QuerySelectorAll("script"))
        {
            var script = scriptElement.TextContent;
            if (!script.Contains("popupOverlaySettings", StringComparison.Ordinal)
                || !script.Contains("timerDelay", StringComparison.Ordinal))
            {
                continue;
            }

            scriptElement.TextContent = isRootPage
                ? SquarespacePopupTimerDelayRegex().Replace(script, static match => $"{match.Groups["prefix"].Value}1000")
                : DisableSquarespacePopupTriggers(script);
        }
    }

    private static string DisableSquarespacePopupTriggers(string script)
    {
        // Only literal true values for the three named keys are replaced; keys whose value is
        // already false, or is not a literal, are left alone.
        return SquarespacePopupBooleanSettingRegex()
            .Replace(script, static match => $"{match.Groups["prefix"].Value}false");
    }

    private static bool IsRootPage(MirrorRewriteContext context)
    {
        // With no BaseUrl the source URL is compared with itself, so every page counts as root.
        // The scheme is not compared.
        Uri siteRootUrl = context.BaseUrl ?? context.SourceUrl;
        return string.Equals(context.SourceUrl.Host, siteRootUrl.Host, StringComparison.OrdinalIgnoreCase)
            && context.SourceUrl.Port == siteRootUrl.Port
            && NormalizeUrlPath(context.SourceUrl.AbsolutePath)
                == NormalizeUrlPath(siteRootUrl.AbsolutePath);
    }

    private static string NormalizeUrlPath(string path)
    {
        // A blank path becomes "/" and a trailing slash is added, so "/docs" and "/docs/" compare
        // equal.
        var normalized = string.IsNullOrWhiteSpace(path) ? "/" : path;
        if (!normalized.EndsWith("/", StringComparison.Ordinal))
        {
            normalized += "/";
        }

        return normalized;
    }

    private static void NormalizeShikiCodeLineHeight(IDocument document)
    {
        // The style is added only when Shiki-style code lines exist and the style id is not
        // already present.
        if (document.QuerySelector("pre.shiki .line") is null || document.GetElementById(ShikiLineHeightStyleId) is not null)
        {
            return;
        }

        IElement style = document.CreateElement("style");
        style.Id = ShikiLineHeightStyleId;
        style.SetAttribute("data-soldalix-shiki-line-height", "true");
        style.TextContent = ShikiLineHeightStyle;

        // The head is preferred. Without a head, the style goes before the body, or before the
        // root's first child if there is no body.
        if (document.Head is not null)
        {
            document.Head.AppendChild(style);
            return;
        }

        document.DocumentElement.InsertBefore(style, document.Body ?? document.DocumentElement.FirstChild);
    }

    private static void NormalizeAppScreensBentoCardHeights(IDocument document, MirrorRewriteContext context)
    {
        // The host check is a suffix match, so any host ending in the checked text also qualifies,
        // subdomains included.
        if (!(context.BaseUrl ?? context.SourceUrl).Host.EndsWith("appscreens.com", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The style element and the runtime script each have their own id check, so a page already
        // holding one of them gets only the missing one.
        if (document.GetElementById(AppScreensBentoHeightStyleId) is null)
        {
            IElement style = document.CreateElement("style");
            style.Id = AppScreensBentoHeightStyleId;
            style.SetAttribute("data-soldalix-appscreens-bento-height", "true");
            style.TextContent = AppScreensBentoHeightStyle;

            if (document.Head is not null)
            {
                document.Head.AppendChild(style);
            }
            else
            {
                document.DocumentElement.InsertBefore(style, document.Body ?? document.DocumentElement.FirstChild);
            }
        }

        if (document.GetElementById("soldalix-appscreens-bento-height-runtime") is null)
        {
            IElement script = document.CreateElement("script");
            script.Id = "soldalix-appscreens-bento-height-runtime";
            script.TextContent = AppScreensBentoHeightScript;

            // The script goes at the end of the body, or of the root element when no body exists.
            if (document.Body is not null)
            {
                document.Body.AppendChild(script);
            }
            else
            {
                document.DocumentElement.AppendChild(script);
            }
        }
    }

    private static void NormalizeProxymanWorkspaceFullHeight(IDocument document, MirrorRewriteContext context)
    {
        // Three conditions stop the method: the host does not match, the style already exists, or
        // none of the five targeted containers is present. The selectors listed here mirror the
        // selector list in ProxymanWorkspaceHeightStyle.
        if (!(context.BaseUrl ?? context.SourceUrl).Host.EndsWith("proxyman.com", StringComparison.OrdinalIgnoreCase)
            || document.GetElementById(ProxymanWorkspaceHeightStyleId) is not null
            || (document.GetElementById("workspace-faq") is null
                && document.GetElementById("faq") is null
                && document.QuerySelector("section.px-6.py-24 .w-full.h-full") is null
                && document.QuerySelector("section.body-font .w-full.h-full.mt-10") is null
                && document.QuerySelector("section.body-font .w-full.h-full.my-20") is null))
        {
            return;
        }

        IElement style = document.CreateElement("style");
        style.Id = ProxymanWorkspaceHeightStyleId;
        style.SetAttribute("data-soldalix-proxyman-workspace-height", "true");
        style.TextContent = ProxymanWorkspaceHeightStyle;

        if (document.Head is not null)
        {
            document.Head.AppendChild(style);
            return;
        }

        document.DocumentElement.InsertBefore(style, document.Body ?? document.DocumentElement.FirstChild);
    }

    private static void NormalizeAscCliProseCodeLineHeight(IDocument document, MirrorRewriteContext context)
    {
        // The style is added only for the matching host, only once, and only if a code block
        // inside a prose container exists.
        if (!(context.BaseUrl ?? context.SourceUrl).Host.EndsWith("asccli.sh", StringComparison.OrdinalIgnoreCase)
            || document.GetElementById(AscCliProseCodeLineHeightStyleId) is not null
            || document.QuerySelector(".prose pre code") is null)
        {
            return;
        }

        IElement style = document.CreateElement("style");
        style.Id = AscCliProseCodeLineHeightStyleId;
        style.SetAttribute("data-soldalix-asccli-prose-code-line-height", "true");
        style.TextContent = AscCliProseCodeLineHeightStyle;

        if (document.Head is not null)
        {
            document.Head.AppendChild(style);
            return;
        }

        document.DocumentElement.InsertBefore(style, document.Body ?? document.DocumentElement.FirstChild);
    }

    private static void NormalizeHelmVideoPosterFrames(IDocument document, MirrorRewriteContext context)
    {
        // The style is added only when a video whose src contains the same path fragment the CSS
        // selector targets is present.
        if (!(context.BaseUrl ?? context.SourceUrl).Host.EndsWith("helm-app.com", StringComparison.OrdinalIgnoreCase)
            || document.GetElementById(HelmVideoPosterStyleId) is not null
            || document.QuerySelector("video[src*=\"helm-website/videos/\"]") is null)
        {
            return;
        }

        IElement style = document.CreateElement("style");
        style.Id = HelmVideoPosterStyleId;
        style.SetAttribute("data-soldalix-helm-video-poster", "true");
        style.TextContent = HelmVideoPosterStyle;

        if (document.Head is not null)
        {
            document.Head.AppendChild(style);
            return;
        }

        document.DocumentElement.InsertBefore(style, document.Body ?? document.DocumentElement.FirstChild);
    }

    public static string RewriteCss(string cssText, MirrorRewriteContext context)
    {
        ArgumentNullException.ThrowIfNull(cssText);
        ArgumentNullException.ThrowIfNull(context);

        // The first pass rewrites url(...) tokens. A url() that directly follows @import is hinted
        // as text/css, so it maps to a stylesheet path. The result is always written as url(quote
        // value quote) with inner spaces dropped.
        string rewritten = CssUrlRegex().Replace(cssText, match =>
        {
            var quote = match.Groups["quote"].Value;
            var reference = match.Groups["url"].Value.Trim();
            // The @import check runs against the unmodified cssText, so match.Index still lines up
            // with it.
            var contentTypeHint = IsCssImportUrlMatch(cssText, match.Index) ? "text/css" : null;
            var replacement = RewriteReference(reference, context, isPage: false, contentTypeHint);
            return $"url({quote}{replacement}{quote})";
        });

        // The second pass covers the @import "x.css" string form. The @import url(...) form was
        // already rewritten above and has no quote right after @import, so it is not matched
        // twice.
        return CssImportRegex().Replace(rewritten, match =>
        {
            var prefix = match.Groups["prefix"].Value;
            var quote = match.Groups["quote"].Value;
            var reference = match.Groups["url"].Value.Trim();
            var replacement = RewriteReference(reference, context, isPage: false, contentTypeHint: "text/css");
            return prefix + quote + replacement + quote;
        });
    }

    public static string RewriteJavaScript(string scriptText, MirrorRewriteContext context)
    {
        ArgumentNullException.ThrowIfNull(scriptText);
        ArgumentNullException.ThrowIfNull(context);

        // Files under _next/static are returned byte-for-byte, with no href or string rewriting.
        if (IsNextStaticJavaScriptAsset(context))
        {
            return scriptText;
        }

        // The first pass handles href properties. A value is rewritten only if it resolves to a
        // page the mirror knows; otherwise the match is kept as it was.
        string rewrittenHrefs = JavaScriptHrefPropertyRegex().Replace(scriptText, match =>
        {
            var reference = match.Groups["url"].Value;
            return TryRewriteJavaScriptPageHref(reference, context, out var rewritten)
                ? match.Groups["prefix"].Value + rewritten + match.Groups["suffix"].Value
                : match.Value;
        });

        // The second pass scans quoted strings that start with a scheme, //, / or a relative
        // prefix. Relative paths produced by the first pass either start with ./ or ../, which
        // ShouldRewriteJavaScriptReference rejects, or have no such prefix and do not match, so
        // they are not rewritten again.
        string rewritten = JavaScriptStringUrlRegex().Replace(rewrittenHrefs, match =>
        {
            var quote = match.Groups["quote"].Value;
            var reference = match.Groups["url"].Value;
            // Example: in \"/img/a.png\" the opening quote has one backslash before it, so it
            // counts as escaped. The url group then ends in a backslash (/img/a.png\), which is
            // stripped, and the rewritten value is closed again with backslash plus quote.
            var escaped = IsEscapedJavaScriptQuote(rewrittenHrefs, match.Index);
            if (escaped)
            {
                // If an escaped opening quote is paired with an unescaped closing one, the quotes
                // do not form a pair, so the text is left alone.
                if (!EndsWithEscapedJavaScriptQuote(reference))
                {
                    return match.Value;
                }

                reference = reference[..^1];
            }

            if (!ShouldRewriteJavaScriptReference(reference, context))
            {
                return match.Value;
            }

            var rewritten = RewriteReference(reference, context, isPage: false, contentTypeHint: null);
            return escaped ? quote + rewritten + "\\" + quote : quote + rewritten + quote;
        });

        // The chunk-path change runs after the string rewrite and only for the site-bundle scripts
        // that IsSquarespaceStaticSiteBundle matches.
        return NormalizeSquarespaceWebpackChunkPaths(rewritten, context);
    }

    private static string NormalizeSquarespaceWebpackChunkPaths(string scriptText, MirrorRewriteContext context)
    {
        if (!IsSquarespaceStaticSiteBundle(context)
            || !TryGetRelativeDirectory(context.RelativePath, out var directory))
        {
            return scriptText;
        }

        // Example: a normalized path assets/scripts/site-bundle.js gives the directory
        // assets/scripts, which becomes the root-relative prefix "/assets/scripts/". That prefix
        // replaces the "scripts/" literal in the chunk-path function.
        var chunkRoot = "/" + directory.Trim('/') + "/";
        return SquarespaceWebpackChunkPathRegex().Replace(scriptText, match =>
        {
            return match.Groups["prefix"].Value + "\"" + chunkRoot + "\"+";
        });
    }

    private static bool IsSquarespaceStaticSiteBundle(MirrorRewriteContext context)
    {
        return context.SourceUrl.Host.Equals("static1.squarespace.com", StringComparison.OrdinalIgnoreCase)
            && context.SourceUrl.AbsolutePath.Contains("/scripts/site-bundle.", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetRelativeDirectory(string relativePath, out string directory)
    {
        var normalized = MirrorPathMapper.NormalizeRelativePath(relativePath);
        var slash = normalized.LastIndexOf('/');
        // A path with no slash, or with its only slash at index 0, has no usable directory, so the
        // chunk rewrite is skipped.
        if (slash <= 0)
        {
            directory = string.Empty;
            return false;
        }

        directory = normalized[..slash];
        return true;
    }

    private static bool TryRewriteJavaScriptPageHref(string reference, MirrorRewriteContext context, out string rewritten)
    {
        rewritten = string.Empty;
        if (ShouldPreserveReference(reference))
        {
            return false;
        }

        var (pathPart, _) = SplitFragment(reference);
        // Links starting with ./ or ../ are left as written. So are links that are not http, https
        // or file, links that look like assets, and any link when no known-page set is supplied.
        if (pathPart.StartsWith("./", StringComparison.Ordinal)
            || pathPart.StartsWith("../", StringComparison.Ordinal)
            || !Uri.TryCreate(context.SourceUrl, pathPart, out Uri? pageUrl)
            || !IsMirrorableUrl(pageUrl)
            || !LooksLikePageReference(pageUrl)
            || context.KnownLocalPaths is null)
        {
            return false;
        }

        var localPath = MirrorPathMapper.NormalizeRelativePath(MirrorPathMapper.ToLocalPath(pageUrl, context.BaseUrl, true, null));
        // The link is rewritten only when its mapped local path, or an alias of it, is a page the
        // mirror holds. This keeps unknown pages pointing at their live URLs inside scripts.
        if (!context.KnownLocalPaths.Contains(localPath)
            && (context.KnownLocalPathAliases is null
                || !context.KnownLocalPathAliases.TryGetValue(localPath, out _)))
        {
            return false;
        }

        rewritten = RewriteReference(reference, context, isPage: true, contentTypeHint: null);
        return true;
    }

    private static bool IsEscapedJavaScriptQuote(string scriptText, int quoteIndex)
    {
        var backslashCount = 0;
        // Backslashes are counted going back from the quote; an odd count means the quote is
        // escaped. Example: \" escapes the quote, while \\" is an escaped backslash followed by a
        // real quote.
        for (var index = quoteIndex - 1; index >= 0 && scriptText[index] == '\\'; index--)
        {
            backslashCount++;
        }

        return backslashCount % 2 == 1;
    }

    private static bool EndsWithEscapedJavaScriptQuote(string reference)
    {
        // The same odd-count rule is applied to the end of the captured url text, where the
        // backslash of an escaped closing quote sits.
        var backslashCount = 0;
        for (var index = reference.Length - 1; index >= 0 && reference[index] == '\\'; index--)
        {
            backslashCount++;
        }

        return backslashCount % 2 == 1;
    }

    private static string RewriteInlineScript(IElement scriptElement, MirrorRewriteContext context)
    {
        var type = scriptElement.GetAttribute("type");
        // Import maps are checked before the JSON types, because their values need the address
        // handling of EnsureImportMapAddress.
        if (string.Equals(type, "importmap", StringComparison.OrdinalIgnoreCase))
        {
            return RewriteImportMap(scriptElement.TextContent, context);
        }

        if (IsJsonScriptType(type))
        {
            return RewriteJsonScript(scriptElement.TextContent, context);
        }

        return RewriteJavaScript(scriptElement.TextContent, context);
    }

    private static string RewriteJsonScript(string jsonText, MirrorRewriteContext context)
    {
        try
        {
            // Empty or invalid JSON throws JsonException and the text is returned unchanged. A
            // literal null returns unchanged too. On success the tree is re-serialized compactly,
            // so the source formatting is not kept.
            var root = JsonNode.Parse(jsonText);
            if (root is null)
            {
                return jsonText;
            }

            RewriteJsonScriptNode(root, context, containingPropertyName: null);
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            return jsonText;
        }
    }

    private static void RewriteJsonScriptNode(JsonNode node, MirrorRewriteContext context, string? containingPropertyName)
    {
        if (node is JsonObject jsonObject)
        {
            // The object is snapshotted with ToArray because properties are reassigned during the
            // loop.
            foreach (KeyValuePair<string, JsonNode?> property in jsonObject.ToArray())
            {
                if (property.Value is null)
                {
                    continue;
                }

                if (TryRewriteJsonString(property.Value, context, property.Key, out var rewritten))
                {
                    jsonObject[property.Key] = rewritten;
                    continue;
                }

                // The property name is passed down so that array items inherit it. For example,
                // the strings in {"images":["a.png"]} are judged as image references.
                RewriteJsonScriptNode(property.Value, context, property.Key);
            }

            return;
        }

        if (node is JsonArray jsonArray)
        {
            for (int index = 0; index < jsonArray.Count; index++)
            {
                JsonNode? item = jsonArray[index];
                if (item is null)
                {
                    continue;
                }

                // Array elements are replaced by index, which does not disturb the loop.
                if (TryRewriteJsonString(item, context, containingPropertyName, out var rewritten))
                {
                    jsonArray[index] = rewritten;
                    continue;
                }

                RewriteJsonScriptNode(item, context, containingPropertyName);
            }
        }
    }

    private static bool TryRewriteJsonString(JsonNode node, MirrorRewriteContext context, string? propertyName, out string rewritten)
    {
        rewritten = string.Empty;

        if (node is not JsonValue jsonValue || !jsonValue.TryGetValue<string>(out var reference))
        {
            return false;
        }

        if (!ShouldRewriteJsonReference(reference, context, propertyName))
        {
            return false;
        }

        rewritten = RewriteReference(reference, context, isPage: false, contentTypeHint: null);
        return true;
    }

    private static bool ShouldRewriteJsonReference(string reference, MirrorRewriteContext context, string? propertyName)
    {
        if (ShouldPreserveReference(reference))
        {
            return false;
        }

        var (pathPart, _) = SplitFragment(reference);
        if (pathPart.StartsWith("./", StringComparison.Ordinal) || pathPart.StartsWith("../", StringComparison.Ordinal))
        {
            return false;
        }

        // Absolute and root-relative strings are considered whatever their key. Bare paths such as
        // img/a.png are rewritten only under the reference-like keys in IsJsonReferenceProperty.
        // For example, "url":"img/a.png" changes but "title":"img/a.png" does not.
        if (pathPart.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || pathPart.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || pathPart.StartsWith("//", StringComparison.Ordinal)
            || pathPart.StartsWith("/", StringComparison.Ordinal))
        {
            return ShouldRewriteJavaScriptReference(reference, context);
        }

        return IsJsonReferenceProperty(propertyName)
            && ShouldRewriteJavaScriptReference(reference, context);
    }

    private static bool IsJsonReferenceProperty(string? propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return false;
        }

        return propertyName.Equals("url", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("href", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("src", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("srcset", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("source", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("poster", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("image", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("images", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("logo", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("icon", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("thumbnail", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("avatar", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("contentUrl", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("embedUrl", StringComparison.OrdinalIgnoreCase);
    }

    private static string RewriteImportMap(string importMapText, MirrorRewriteContext context)
    {
        try
        {
            // Only values are rewritten; keys such as "/js/a.js" in an imports object stay as they
            // are.
            JsonNode? root = JsonNode.Parse(importMapText);
            if (root is null)
            {
                return importMapText;
            }

            RewriteImportMapNode(root, context);
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            // When the text is not valid JSON, the string-scanning JavaScript rewriter is used as
            // a fallback.
            return RewriteJavaScript(importMapText, context);
        }
    }

    private static void RewriteImportMapNode(JsonNode node, MirrorRewriteContext context)
    {
        if (node is JsonObject jsonObject)
        {
            foreach (KeyValuePair<string, JsonNode?> property in jsonObject.ToArray())
            {
                if (property.Value is null)
                {
                    continue;
                }

                if (TryRewriteImportMapString(property.Value, context, out var rewritten))
                {
                    jsonObject[property.Key] = rewritten;
                    continue;
                }

                RewriteImportMapNode(property.Value, context);
            }

            return;
        }

        if (node is JsonArray jsonArray)
        {
            for (var index = 0; index < jsonArray.Count; index++)
            {
                JsonNode? item = jsonArray[index];
                if (item is null)
                {
                    continue;
                }

                if (TryRewriteImportMapString(item, context, out var rewritten))
                {
                    jsonArray[index] = rewritten;
                    continue;
                }

                RewriteImportMapNode(item, context);
            }
        }
    }

    private static bool TryRewriteImportMapString(JsonNode node, MirrorRewriteContext context, out string rewritten)
    {
        rewritten = string.Empty;
        if (node is not JsonValue jsonValue)
        {
            return false;
        }

        if (!jsonValue.TryGetValue<string>(out var reference))
        {
            return false;
        }

        if (!ShouldRewriteJavaScriptReference(reference, context))
        {
            return false;
        }

        rewritten = EnsureImportMapAddress(RewriteReference(reference, context, isPage: false, contentTypeHint: null));
        return true;
    }

    private static string EnsureImportMapAddress(string reference)
    {
        // Import-map addresses must be URL-like, meaning absolute or starting with /, ./ or ../. A
        // bare result such as assets/a.js would be read as a bare specifier, so it is given a ./
        // prefix.
        if (reference.StartsWith("./", StringComparison.Ordinal)
            || reference.StartsWith("../", StringComparison.Ordinal)
            || reference.StartsWith("/", StringComparison.Ordinal)
            || reference.StartsWith("//", StringComparison.Ordinal)
            || Uri.TryCreate(reference, UriKind.Absolute, out _))
        {
            return reference;
        }

        return "./" + reference;
    }

    private static void RewriteElementAttributes(IElement element, MirrorRewriteContext context)
    {
        // Attributes are snapshotted because SetAttribute changes the collection during the loop.
        foreach (IAttr attribute in element.Attributes.ToArray())
        {
            if (PageReferenceAttributes.Contains(attribute.Name))
            {
                // A base href is reduced to a directory path instead of being mapped to a file.
                if (IsBaseHrefAttribute(element, attribute.Name))
                {
                    element.SetAttribute(attribute.Name, RewriteBaseHref(attribute.Value, context));
                    continue;
                }

                // A link with a type, a stylesheet rel or as="style" becomes an asset with that
                // hint; every other href or action is a page link. Example: <link rel="icon"
                // href="/favicon.ico"> is passed as a page, but the .ico extension makes
                // RewriteReference treat it as an asset anyway.
                var contentTypeHint = ContentTypeHintForHref(element);
                element.SetAttribute(attribute.Name, RewriteReference(attribute.Value, context, isPage: contentTypeHint is null, contentTypeHint));
                continue;
            }

            if (AssetReferenceAttributes.Contains(attribute.Name))
            {
                if (ShouldPreserveExternalFrameSource(element, attribute.Name, attribute.Value, context))
                {
                    continue;
                }

                var contentTypeHint = ContentTypeHintForAssetAttribute(element, attribute.Name);
                element.SetAttribute(attribute.Name, RewriteReference(attribute.Value, context, isPage: false, contentTypeHint));
                continue;
            }

            if (SrcsetAttributes.Contains(attribute.Name))
            {
                element.SetAttribute(attribute.Name, RewriteSrcset(attribute.Value, context));
                continue;
            }

            if (CssValueAttributes.Contains(attribute.Name))
            {
                element.SetAttribute(attribute.Name, RewriteCss(attribute.Value, context));
            }
        }

        // Promotion runs after the loop, so data-src values have already been rewritten when they
        // are copied into src.
        PromoteLazyLoadedMediaFallbacks(element, context);
        AddScriptCdnBaseAttribute(element);
    }

    private static bool IsBaseHrefAttribute(IElement element, string attributeName)
    {
        return string.Equals(element.LocalName, "base", StringComparison.OrdinalIgnoreCase)
               && string.Equals(attributeName, "href", StringComparison.OrdinalIgnoreCase);
    }

    private static string RewriteBaseHref(string rawReference, MirrorRewriteContext context)
    {
        if (ShouldPreserveReference(rawReference))
        {
            return rawReference;
        }

        (var pathPart, var fragment) = SplitFragment(rawReference);
        // References with a fragment, blank references, unresolvable ones and non-http schemes are
        // returned unchanged.
        if (!string.IsNullOrEmpty(fragment) || string.IsNullOrWhiteSpace(pathPart) || !Uri.TryCreate(context.SourceUrl, pathPart, out Uri? targetUrl) || !IsMirrorableUrl(targetUrl))
        {
            return rawReference;
        }

        var absolutePath = string.IsNullOrWhiteSpace(targetUrl.AbsolutePath) ? "/" : targetUrl.AbsolutePath;
        if (!absolutePath.EndsWith("/", StringComparison.Ordinal))
        {
            return absolutePath + "/";
        }

        return absolutePath;
    }

    private static void PromoteLazyLoadedMediaFallbacks(IElement element, MirrorRewriteContext context)
    {
        if (string.Equals(element.LocalName, "img", StringComparison.OrdinalIgnoreCase)
            && ShouldPromoteImageSource(element)
            && TryGetPromotedImageSource(element, context, out var promotedImageSource))
        {
            element.SetAttribute("src", promotedImageSource);
        }

        // An img or source with no srcset takes the first non-blank data-srcset or
        // data-lazy-srcset, which the attribute loop has already rewritten.
        if ((string.Equals(element.LocalName, "img", StringComparison.OrdinalIgnoreCase)
                || string.Equals(element.LocalName, "source", StringComparison.OrdinalIgnoreCase))
            && string.IsNullOrWhiteSpace(element.GetAttribute("srcset"))
            && TryGetAttribute(element, out var promotedSrcset, "data-srcset", "data-lazy-srcset"))
        {
            element.SetAttribute("srcset", promotedSrcset);
        }
    }

    private static bool ShouldPromoteImageSource(IElement element)
    {
        var source = element.GetAttribute("src");
        // A missing or blank src, or the fixed data-URI placeholder checked below, allows a lazy
        // source to replace it.
        return string.IsNullOrWhiteSpace(source) || IsTransparentGifPlaceholder(source);
    }

    private static bool TryGetPromotedImageSource(IElement element, MirrorRewriteContext context, out string source)
    {
        // The data-* values were already rewritten by the attribute loop, so they are returned
        // without further changes.
        if (TryGetAttribute(element, out source, "data-src", "data-lazy-src", "data-original"))
        {
            return true;
        }

        if (TryGetNoscriptFallbackImageSource(element, out source))
        {
            // The noscript image comes after this element in document order and has not been
            // rewritten yet, so its src is rewritten here with this element's type hint.
            source = RewriteReference(source, context, isPage: false, ContentTypeHintForAssetAttribute(element, "src"));
            return true;
        }

        return false;
    }

    private static bool TryGetNoscriptFallbackImageSource(IElement element, out string source)
    {
        source = string.Empty;
        // Only the element immediately following the image is examined, and it must be a noscript
        // holding an img with a non-blank src.
        IElement? sibling = element.NextElementSibling;
        if (sibling is null || !string.Equals(sibling.LocalName, "noscript", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        IElement? fallbackImage = sibling.QuerySelector("img");
        if (fallbackImage is null)
        {
            return false;
        }

        source = fallbackImage.GetAttribute("src") ?? string.Empty;
        return !string.IsNullOrWhiteSpace(source);
    }

    private static bool IsTransparentGifPlaceholder(string source)
    {
        return source.StartsWith("data:image/gif;base64,R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetAttribute(IElement element, out string value, params string[] attributeNames)
    {
        foreach (var attributeName in attributeNames)
        {
            // Names are tried in order and the first non-blank value wins; on failure the out
            // value is empty.
            value = element.GetAttribute(attributeName) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    private static void AddScriptCdnBaseAttribute(IElement element)
    {
        // The attribute is added only to scripts that have data-resources-url, lack data-cdn-url
        // and have a src containing a slash.
        if (!string.Equals(element.LocalName, "script", StringComparison.OrdinalIgnoreCase)
            || element.HasAttribute("data-cdn-url")
            || string.IsNullOrWhiteSpace(element.GetAttribute("data-resources-url")))
        {
            return;
        }

        var src = element.GetAttribute("src");
        if (string.IsNullOrWhiteSpace(src))
        {
            return;
        }

        var slash = src.LastIndexOf('/');
        if (slash < 0)
        {
            return;
        }

        // The src has already been rewritten at this point. Example: ../static/js/app.js gives
        // data-cdn-url ../static/js/.
        element.SetAttribute("data-cdn-url", src[..(slash + 1)]);
    }

    private static void RemoveCapturedControllerBindings(IDocument document)
    {
        foreach (IElement element in document.QuerySelectorAll("[data-controllers-bound]").ToArray())
        {
            element.RemoveAttribute("data-controllers-bound");
        }
    }

    private static void NormalizeSquarespaceGalleryRuntimeMarkup(IDocument document)
    {
        // Squarespace gallery blocks mix generated Yui DOM with a serialized strip
        // and a wrapped slider. Rendered mirrors need the slider as a direct child.
        foreach (IElement gallery in document.QuerySelectorAll(".sqs-block-gallery").ToArray())
        {
            // Galleries without a slider are left as they are.
            IElement? slider = gallery.QuerySelector(".sqs-gallery-block-slider");
            if (slider is null)
            {
                continue;
            }

            RemoveGeneratedYuiId(gallery);
            foreach (IElement descendant in gallery.QuerySelectorAll("*").ToArray())
            {
                RemoveGeneratedYuiId(descendant);
            }

            // Unwrapping raises each wrapper's children into the slider, as the existing comment
            // on the method requires.
            foreach (IElement wrapper in slider.QuerySelectorAll(".sqs-wrapper").ToArray())
            {
                UnwrapElement(wrapper);
            }

            // The strip and thumbnail elements lose their inline style, and every slider
            // descendant loses the listed state classes and attributes.
            foreach (IElement element in slider.QuerySelectorAll("*").ToArray())
            {
                if (element.ClassList.Contains("sqs-gallery-design-strip")
                    || element.ClassList.Contains("sqs-gallery-design-strip-slide")
                    || element.ClassList.Contains("thumb-image"))
                {
                    element.RemoveAttribute("style");
                }

                RemoveClassName(element, "sqs-gallery-design-strip");
                RemoveClassName(element, "sqs-gallery-design-strip-slide");
                RemoveClassName(element, "sqs-active-slide");
                RemoveClassName(element, "loaded");
                element.RemoveAttribute("aria-current");
                element.RemoveAttribute("data-image-resolution");
            }
        }
    }

    private static void RemoveCapturedSquarespaceRuntimeArtifacts(IDocument document)
    {
        if (!HasSquarespaceRuntime(document))
        {
            return;
        }

        // The real Facebook pixel image is a tracking callback. A mirror 404 replay is not
        // harmful, but removing the runtime-only URL avoids noise and broken-image placeholders.
        foreach (IElement image in document.QuerySelectorAll("img[src*=\"facebook.com/tr\"]").ToArray())
        {
            image.Remove();
        }

        // Squarespace only installs the first-run announcement bar over an empty dropzone.
        // A desktop capture often contains the runtime-added bar, and replaying both that
        // custom location and the live announcement bar creates a second footer-like strip.
        foreach (IElement announcementBar in document
                     .QuerySelectorAll(".sqs-announcement-bar-dropzone .sqs-announcement-bar-custom-location,.sqs-announcement-bar-dropzone .sqs-announcement-bar")
                     .ToArray())
        {
            announcementBar.Remove();
        }
    }

    private static bool HasSquarespaceRuntime(IDocument document)
    {
        // The check first looks for the static-context script and then falls back to searching the
        // serialized markup of the whole document for the context global.
        return document.QuerySelector("script[data-name=\"static-context\"]") is not null
               || document.DocumentElement.OuterHtml.Contains("Static.SQUARESPACE_CONTEXT", StringComparison.Ordinal);
    }

    private static void UnwrapElement(IElement element)
    {
        var parent = element.ParentElement;
        if (parent is null)
        {
            return;
        }

        // Each InsertBefore moves the current first child out of the element, so the loop ends
        // once the element is empty and the children keep their order.
        while (element.FirstChild is INode child)
        {
            parent.InsertBefore(child, element);
        }

        element.Remove();
    }

    private static void RemoveClassName(IElement element, string className)
    {
        if (element.ClassList.Contains(className))
        {
            element.ClassList.Remove(className);
        }

        // An empty class attribute is removed even when the named class was not present, so
        // class="" also disappears.
        if (string.IsNullOrWhiteSpace(element.GetAttribute("class")))
        {
            element.RemoveAttribute("class");
        }
    }

    private static void RemoveGeneratedYuiId(IElement element)
    {
        // Only ids starting with yui_ are removed, compared case-insensitively; other ids remain.
        if (element.GetAttribute("id")?.StartsWith("yui_", StringComparison.OrdinalIgnoreCase) == true)
        {
            element.RemoveAttribute("id");
        }
    }

    private static string RewriteSrcset(string srcset, MirrorRewriteContext context)
    {
        if (string.IsNullOrWhiteSpace(srcset))
        {
            return srcset;
        }

        var candidates = SplitSrcsetCandidates(srcset).ToArray();
        for (int index = 0; index < candidates.Length; index++)
        {
            // Each candidate's first token is the URL and the rest are descriptors, which are kept
            // as written. Example: "a.jpg 1x, b.jpg 2x" becomes the two rewritten URLs with 1x and
            // 2x, joined by ", ".
            var parts = candidates[index].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                continue;
            }

            parts[0] = RewriteReference(parts[0], context, isPage: false, contentTypeHint: null);
            candidates[index] = string.Join(' ', parts);
        }

        return string.Join(", ", candidates);
    }

    private static IReadOnlyList<string> SplitSrcsetCandidates(string srcset)
    {
        // Source URLs can contain commas in path segments. Treat a comma as a candidate
        // boundary only when it starts the next source URL token.
        var candidates = new List<string>();
        var start = 0;
        for (var index = 0; index < srcset.Length; index++)
        {
            if (srcset[index] == ',' && IsSrcsetCandidateBoundary(srcset, index))
            {
                AddSrcsetCandidate(candidates, srcset[start..index]);
                start = index + 1;
            }
        }

        AddSrcsetCandidate(candidates, srcset[start..]);
        return candidates;
    }

    private static bool IsSrcsetCandidateBoundary(string srcset, int commaIndex)
    {
        var index = commaIndex + 1;
        for (; index < srcset.Length && char.IsWhiteSpace(srcset[index]); index++)
        {
        }

        // A comma at the very end, or followed only by whitespace, never starts a candidate.
        if (index >= srcset.Length)
        {
            return false;
        }

        var urlStart = index;
        for (; index < srcset.Length && !char.IsWhiteSpace(srcset[index]); index++)
        {
        }

        var candidateUrl = srcset[urlStart..index];
        // A following token counts as a new URL if it begins with a scheme, //, / or a relative
        // prefix, or if it contains any dot.
        return candidateUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || candidateUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || candidateUrl.StartsWith("//", StringComparison.Ordinal)
            || candidateUrl.StartsWith("/", StringComparison.Ordinal)
            || candidateUrl.StartsWith("./", StringComparison.Ordinal)
            || candidateUrl.StartsWith("../", StringComparison.Ordinal)
            || candidateUrl.Contains('.', StringComparison.Ordinal);
    }

    private static void AddSrcsetCandidate(List<string> candidates, string candidate)
    {
        var normalized = candidate.Trim();
        if (normalized.Length > 0)
        {
            candidates.Add(normalized);
        }
    }

    private static bool IsCssImportUrlMatch(string cssText, int urlMatchIndex)
    {
        // Whitespace before url( is skipped. The method then checks for @import ending just before
        // it, with a start-of-text, whitespace, ';', '{' or '}' in front of it. Example:
        // "a{}@import url(x.css)" matches.
        var index = urlMatchIndex - 1;
        while (index >= 0 && char.IsWhiteSpace(cssText[index]))
        {
            index--;
        }

        const string importToken = "@import";
        var tokenStart = index - importToken.Length + 1;
        return tokenStart >= 0
               && cssText.AsSpan(tokenStart, importToken.Length).Equals(importToken, StringComparison.OrdinalIgnoreCase)
               && (tokenStart == 0 || IsCssTokenBoundary(cssText[tokenStart - 1]));
    }

    private static bool IsCssTokenBoundary(char character)
    {
        return char.IsWhiteSpace(character) || character is ';' or '{' or '}';
    }

    private static string RewriteReference(string rawReference, MirrorRewriteContext context, bool isPage, string? contentTypeHint = null)
    {
        if (ShouldPreserveReference(rawReference))
        {
            return rawReference;
        }

        (var pathPart, var fragment) = SplitFragment(rawReference);
        // A reference that is only a fragment was already kept by ShouldPreserveReference; an
        // empty path part left after splitting is kept as well.
        if (string.IsNullOrWhiteSpace(pathPart))
        {
            return rawReference;
        }

        if (!Uri.TryCreate(context.SourceUrl, pathPart, out Uri? targetUrl) || !IsMirrorableUrl(targetUrl))
        {
            return rawReference;
        }

        // Same-origin _next/static URLs become root-relative path plus query instead of
        // file-relative paths.
        if (ShouldPreserveNextStaticAssetReference(targetUrl, context))
        {
            return targetUrl.PathAndQuery + fragment;
        }

        if (isPage && LooksLikePageReference(targetUrl) && context.KnownLocalPaths is not null)
        {
            var localPath = MirrorPathMapper.ToLocalPath(targetUrl, context.BaseUrl, true, contentTypeHint);
            var normalizedLocalPath = MirrorPathMapper.NormalizeRelativePath(localPath);
            // A page the mirror does not hold points back to its absolute live URL. An alias hit
            // replaces localPath with the alias target before the relative path is built.
            if (!context.KnownLocalPaths.Contains(normalizedLocalPath)
                && (context.KnownLocalPathAliases is null
                    || !context.KnownLocalPathAliases.TryGetValue(normalizedLocalPath, out localPath)))
            {
                return targetUrl.AbsoluteUri + fragment;
            }

            return RelativePathFrom(context.RelativePath, localPath) + fragment;
        }

        var knownAssetPath = ResolveKnownAssetPath(targetUrl, context);
        // When the caller asks to keep unknown assets live, assets missing from the known-asset
        // table keep their absolute URL; otherwise a local path is computed for them.
        if (knownAssetPath is null && context.PreserveUnknownAssetReferences)
        {
            return targetUrl.AbsoluteUri + fragment;
        }

        knownAssetPath ??= MirrorPathMapper.ToLocalPath(targetUrl, context.BaseUrl, isPage, contentTypeHint);
        // Example: from blog/post/index.html, the target assets/a.png becomes ../../assets/a.png,
        // and any fragment is appended unchanged.
        return RelativePathFrom(context.RelativePath, knownAssetPath) + fragment;
    }

    private static string? ResolveKnownAssetPath(Uri targetUrl, MirrorRewriteContext context)
    {
        if (context.KnownAssetLocalPaths is null)
        {
            return null;
        }

        // The lookup uses the same canonical key as the download queue, so variants of a URL that
        // share a key map to one file.
        var key = AssetDownloadQueue.CanonicalKey(targetUrl);
        return context.KnownAssetLocalPaths.TryGetValue(key, out var localPath) ? localPath : null;
    }

    private static string? ContentTypeHintForHref(IElement element)
    {
        if (!string.Equals(element.LocalName, "link", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only link elements receive a hint; an explicit type attribute is used as the hint,
        // overriding the rel and as checks.
        var declaredType = element.GetAttribute("type");
        if (!string.IsNullOrWhiteSpace(declaredType))
        {
            return declaredType;
        }

        var rel = element.GetAttribute("rel");
        var linkAs = element.GetAttribute("as");
        if (ContainsRelToken(rel, "stylesheet") || string.Equals(linkAs, "style", StringComparison.OrdinalIgnoreCase))
        {
            return "text/css";
        }

        return null;
    }

    private static string? ContentTypeHintForAssetAttribute(IElement element, string attributeName)
    {
        // Only the src-like attributes receive a hint; poster and the data-bg variants get null.
        if (!string.Equals(attributeName, "src", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(attributeName, "data-src", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(attributeName, "data-lazy-src", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(attributeName, "data-original", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var declaredType = element.GetAttribute("type");
        if (!string.IsNullOrWhiteSpace(declaredType))
        {
            return declaredType;
        }

        return element.LocalName.ToLowerInvariant() switch
        {
            "script" => "application/javascript",
            "img" => "image",
            "source" => "media",
            "video" => "video",
            "audio" => "audio",
            _ => null
        };
    }

    private static bool ContainsRelToken(string? rel, string token)
    {
        if (string.IsNullOrWhiteSpace(rel))
        {
            return false;
        }

        return rel.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(value => string.Equals(value, token, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ShouldPreserveReference(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return true;
        }

        var trimmed = reference.Trim();
        // Blank references are kept, as are fragment-only, data:, mailto:, tel: and javascript:
        // references, all compared after trimming and without regard to case.
        return trimmed.StartsWith('#')
               || trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldPreserveExternalFrameSource(IElement element, string attributeName, string reference, MirrorRewriteContext context)
    {
        if (!string.Equals(attributeName, "src", StringComparison.OrdinalIgnoreCase)
            || (!string.Equals(element.LocalName, "iframe", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(element.LocalName, "frame", StringComparison.OrdinalIgnoreCase))
            || ShouldPreserveReference(reference))
        {
            return false;
        }

        var (pathPart, _) = SplitFragment(reference);
        Uri mirrorOrigin = context.BaseUrl ?? context.SourceUrl;
        // A frame src is kept live only when it resolves to an http, https or file URL whose
        // scheme, host or port differs from the mirror origin. Same-origin frames are mapped like
        // other assets.
        return Uri.TryCreate(context.SourceUrl, pathPart, out Uri? targetUrl)
               && IsMirrorableUrl(targetUrl)
               && !UriEqualsOrigin(targetUrl, mirrorOrigin);
    }

    private static bool UriEqualsOrigin(Uri left, Uri right)
    {
        return string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
               && left.Port == right.Port;
    }

    private static bool ShouldRewriteJavaScriptReference(string reference, MirrorRewriteContext context)
    {
        if (ShouldPreserveReference(reference))
        {
            return false;
        }

        var (pathPart, _) = SplitFragment(reference);
        // Relative ./ and ../ strings and directory-like strings ending in / are never rewritten
        // inside scripts.
        if (pathPart.StartsWith("./", StringComparison.Ordinal) || pathPart.StartsWith("../", StringComparison.Ordinal))
        {
            return false;
        }

        if (pathPart.EndsWith("/", StringComparison.Ordinal))
        {
            return false;
        }

        if (!Uri.TryCreate(context.SourceUrl, pathPart, out Uri? targetUrl) || !IsMirrorableUrl(targetUrl))
        {
            return false;
        }

        // The string is rewritten only if it is a known asset or its path has an extension. The
        // query is ignored. Example: /img/a.png is rewritten, /api/users is not.
        return ResolveKnownAssetPath(targetUrl, context) is not null
            || !string.IsNullOrWhiteSpace(Path.GetExtension(targetUrl.AbsolutePath));
    }

    private static bool ShouldPreserveNextStaticAssetReference(Uri targetUrl, MirrorRewriteContext context)
    {
        Uri mirrorOrigin = context.BaseUrl ?? context.SourceUrl;
        return UriEqualsOrigin(targetUrl, mirrorOrigin)
               && targetUrl.AbsolutePath.StartsWith("/_next/static/", StringComparison.Ordinal);
    }

    private static bool IsNextStaticJavaScriptAsset(MirrorRewriteContext context)
    {
        if (!IsJavaScript(context))
        {
            return false;
        }

        // Either the mirrored path or the source path under _next/static marks the script as a
        // static chunk to be left alone.
        if (MirrorPathMapper.NormalizeRelativePath(context.RelativePath).StartsWith("_next/static/", StringComparison.Ordinal))
        {
            return true;
        }

        return context.SourceUrl.AbsolutePath.StartsWith("/_next/static/", StringComparison.Ordinal);
    }

    private static bool ShouldRewriteInlineScript(IElement scriptElement)
    {
        // Scripts with a src attribute are skipped, since their body is not where their code comes
        // from.
        if (!string.Equals(scriptElement.LocalName, "script", StringComparison.OrdinalIgnoreCase)
            || scriptElement.HasAttribute("src"))
        {
            return false;
        }

        var type = scriptElement.GetAttribute("type");
        // A missing or blank type means classic JavaScript, so the body is rewritten.
        if (string.IsNullOrWhiteSpace(type))
        {
            return true;
        }

        return type.Contains("javascript", StringComparison.OrdinalIgnoreCase)
               || type.Contains("ecmascript", StringComparison.OrdinalIgnoreCase)
               || type.Equals("module", StringComparison.OrdinalIgnoreCase)
               || type.Equals("importmap", StringComparison.OrdinalIgnoreCase)
               || IsJsonScriptType(type);
    }

    private static void RemoveSerializedHiddenInitializerState(IDocument document)
    {
        foreach (IElement element in document.All.Where(HasSerializedHiddenInitializerState))
        {
            element.RemoveAttribute("data-initialized");
        }
    }

    private static void RemoveCapturedNavbarBrandRuntimeState(IDocument document)
    {
        // Headless captures happen after scroll handlers have mutated navbar brand
        // visibility. Static mirrors do not receive the scroll event, so keep the
        // transient is-shy class out of the saved DOM.
        foreach (IElement element in document.QuerySelectorAll(".navbar-brand.is-shy").ToArray())
        {
            RemoveClassName(element, "is-shy");
        }
    }

    private static void RemoveCapturedFullHeightLogoSliderState(IDocument document)
    {
        foreach (IElement container in document
                     .QuerySelectorAll(".h-full.flex.flex-col")
                     .Where(HasLogoSliderSectionState)
                     .ToArray())
        {
            RemoveClassName(container, "h-full");
        }
    }

    private static void RemoveCapturedOverlayRuntimeState(IDocument document)
    {
        // Headless captures commonly include open menus, hover/focus panels, and modal overlays.
        // A static mirror must not reactivate those transient containers when serving files.
        foreach (IElement overlayContainer in document.QuerySelectorAll(".cdk-overlay-container").ToArray())
        {
            overlayContainer.Remove();
        }
    }

    private static bool HasLogoSliderSectionState(IElement element)
    {
        // Only direct children are checked for the two slider-track classes, and a heading in the
        // container must contain "Trusted by".
        var hasSliderTrack = element.Children.Any(child =>
            child.ClassList.Contains("firstSlider") || child.ClassList.Contains("secondSlider"));
        if (!hasSliderTrack)
        {
            return false;
        }

        return element.QuerySelectorAll("h1,h2,h3")
            .Any(heading => heading.TextContent.Contains("Trusted by", StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasSerializedHiddenInitializerState(IElement element)
    {
        // Only hidden elements whose data-initialized is "true" lose that attribute; the hidden
        // attribute stays.
        return element.HasAttribute("hidden")
               && string.Equals(element.GetAttribute("data-initialized"), "true", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsJsonScriptType(string? type)
    {
        return string.Equals(type, "application/json", StringComparison.OrdinalIgnoreCase)
               || string.Equals(type, "text/json", StringComparison.OrdinalIgnoreCase)
               || string.Equals(type, "application/x-json", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTransientCapturedScript(IElement scriptElement)
    {
        // Inline scripts and scripts without a src are never treated as transient.
        if (!string.Equals(scriptElement.LocalName, "script", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(scriptElement.GetAttribute("src")))
        {
            return false;
        }

        // YUI Loader validates only the exact versioned URLs captured from its CDN candidate
        // set. Keeping a `<script id="yui_*">` node can trigger that loader after the mirror has
        // already loaded the required vendor files, so remove these transient loader nodes.
        return scriptElement.GetAttribute("id")?.StartsWith("yui_", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool HasServerRenderedHydrationSnapshot(IDocument document)
    {
        return HasNuxtServerRenderedSnapshot(document) || HasAngularServerRenderedSnapshot(document);
    }

    private static bool HasNuxtServerRenderedSnapshot(IDocument document)
    {
        // The root must already have child elements and some script must carry data-nuxt-data with
        // data-ssr="true".
        IElement? nuxtRoot = document.GetElementById("__nuxt");
        return nuxtRoot is not null
               && nuxtRoot.Children.Length > 0
               && document.QuerySelectorAll("script").Any(scriptElement =>
                   scriptElement.HasAttribute("data-nuxt-data")
                   && string.Equals(scriptElement.GetAttribute("data-ssr"), "true", StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasAngularServerRenderedSnapshot(IDocument document)
    {
        IElement? appRoot = document.QuerySelector("app-root[ng-version]");
        if (appRoot is null || appRoot.Children.Length == 0)
        {
            return false;
        }

        // The captured preview images show the listing was already rendered, so the
        // Angular bootstrap scripts are not needed to display that content.
        return appRoot.QuerySelectorAll("a[aria-label^=\"Preview \"] img").Length >= 20;
    }

    private static bool IsHydrationBootScript(IElement scriptElement)
    {
        // Every external module script matches, not only framework ones; RewriteHtml removes them
        // only when a snapshot is detected.
        return string.Equals(scriptElement.LocalName, "script", StringComparison.OrdinalIgnoreCase)
               && !string.IsNullOrWhiteSpace(scriptElement.GetAttribute("src"))
               && string.Equals(scriptElement.GetAttribute("type"), "module", StringComparison.OrdinalIgnoreCase);
    }

    private static string StripLeadingBom(string text)
    {
        // Only one leading U+FEFF is removed; an empty string is returned as it is.
        return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }

    private static bool IsMirrorableUrl(Uri url)
    {
        return url.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
               || url.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               || url.IsFile;
    }

    private static bool LooksLikePageReference(Uri targetUrl)
    {
        // Paths ending in a slash always count as pages.
        if (targetUrl.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
        {
            return true;
        }

        var extension = Path.GetExtension(targetUrl.AbsolutePath);
        // A missing extension, .html, .htm, or any extension outside the asset list counts as a
        // page. Example: /a.php is a page and /a.png is an asset.
        return string.IsNullOrWhiteSpace(extension)
               || extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".htm", StringComparison.OrdinalIgnoreCase)
               || !LooksLikeAssetExtension(extension);
    }

    private static bool LooksLikeAssetExtension(string extension)
    {
        return extension.ToLowerInvariant() switch
        {
            ".7z" or ".avif" or ".bmp" or ".br" or ".bz2" or ".css" or ".csv" or ".eot" or ".gif" or ".gz" or ".ico" or ".jpeg" or ".jpg" or ".js" or ".json" or ".map" or ".mjs" or ".mp3" or ".mp4" or ".ogg" or ".otf" or ".pdf" or ".png" or ".rar" or ".svg" or ".tar" or ".tif" or ".tiff" or ".ttf" or ".txt" or ".wasm" or ".wav" or ".webm" or ".webp" or ".woff" or ".woff2" or ".xml" or ".zip" => true,
            _ => false
        };
    }

    private static string RelativePathFrom(string currentRelativePath, string targetRelativePath)
    {
        // An empty current directory is replaced with "." so that a root-level file such as
        // index.html yields target paths unchanged. Separators are switched to the platform form
        // for Path.GetRelativePath and back to '/' afterwards.
        var currentDirectory = Path.GetDirectoryName(
            MirrorPathMapper.NormalizeRelativePath(currentRelativePath).Replace('/', Path.DirectorySeparatorChar)) ?? string.Empty;
        var targetPath = targetRelativePath.Replace('/', Path.DirectorySeparatorChar);

        return Path.GetRelativePath(currentDirectory.Length == 0 ? "." : currentDirectory, targetPath)
            .Replace(Path.DirectorySeparatorChar, '/')
            .Replace(Path.AltDirectorySeparatorChar, '/');
    }

    private static (string PathPart, string Fragment) SplitFragment(string reference)
    {
        // The split is at the first '#', and the fragment keeps its '#'. Example: a.html#top gives
        // ("a.html", "#top").
        var fragmentIndex = reference.IndexOf('#');
        if (fragmentIndex < 0)
        {
            return (reference, string.Empty);
        }

        return (reference[..fragmentIndex], reference[fragmentIndex..]);
    }

    private static bool IsHtml(MirrorRewriteContext context)
    {
        // A page flag, a .html or .htm extension, or a content type containing "html" makes the
        // content HTML.
        return context.IsPage
               || string.Equals(Path.GetExtension(context.RelativePath), ".html", StringComparison.OrdinalIgnoreCase)
               || string.Equals(Path.GetExtension(context.RelativePath), ".htm", StringComparison.OrdinalIgnoreCase)
               || context.ContentType?.Contains("html", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsCss(MirrorRewriteContext context)
    {
        return string.Equals(Path.GetExtension(context.RelativePath), ".css", StringComparison.OrdinalIgnoreCase)
               || context.ContentType?.Contains("css", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsJavaScript(MirrorRewriteContext context)
    {
        return string.Equals(Path.GetExtension(context.RelativePath), ".js", StringComparison.OrdinalIgnoreCase)
               || string.Equals(Path.GetExtension(context.RelativePath), ".mjs", StringComparison.OrdinalIgnoreCase)
               || context.ContentType?.Contains("javascript", StringComparison.OrdinalIgnoreCase) == true
               || context.ContentType?.Contains("ecmascript", StringComparison.OrdinalIgnoreCase) == true;
    }
    /// <summary>
    /// The url group excludes quotes and ')', and the closing quote must match the opening one.
    /// Example: url( "a.png" ) gives quote " and url a.png.
    /// </summary>
    [GeneratedRegex(@"url\(\s*(?<quote>[""']?)(?<url>[^""')]+)\k<quote>\s*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CssUrlRegex();
    [GeneratedRegex(@"(?<prefix>@import\s+)(?<quote>[""'])(?<url>[^""']+)\k<quote>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CssImportRegex();
    /// <summary>
    /// The string must be quoted with ', " or a backtick and start with http(s)://, //, /, ./ or
    /// ../, followed by at least one character that is not whitespace, a quote, &lt; or &gt;.
    /// </summary>
    [GeneratedRegex(@"(?<quote>[""'`])(?<url>(?:https?:\/\/|\/\/|\/|\.\.?\/)[^""'`\s<>]+)\k<quote>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JavaScriptStringUrlRegex();
    /// <summary>
    /// The regex matches the assignment to .u whose arrow body begins with the "scripts/" literal;
    /// the prefix is kept and the literal is replaced.
    /// </summary>
    [GeneratedRegex(@"(?<prefix>\.u\s*=\s*[^=]+=>\s*)(?<quote>[""'])scripts\/\k<quote>\s*\+", RegexOptions.CultureInvariant)]
    private static partial Regex SquarespaceWebpackChunkPathRegex();
    /// <summary>
    /// Only a bare integer after the quoted timerDelay key is replaced.
    /// </summary>
    [GeneratedRegex(@"(?<prefix>[""']timerDelay[""']\s*:\s*)\d+", RegexOptions.CultureInvariant)]
    private static partial Regex SquarespacePopupTimerDelayRegex();
    [GeneratedRegex(@"(?<prefix>[""'](?:showOnTimer|showOnScroll|showOnAllPages)[""']\s*:\s*)true", RegexOptions.CultureInvariant)]
    private static partial Regex SquarespacePopupBooleanSettingRegex();
    /// <summary>
    /// The prefix accepts href: "...", "href": "..." and the escaped \"href\":\"...\" forms.
    /// Backslashes are excluded from the url group, so the backslash of an escaped closing quote
    /// falls into the suffix. Example: \"href\":\"/about\" gives url /about and suffix \".
    /// </summary>
    [GeneratedRegex(@"(?<prefix>(?:\\?[""']href\\?[""']|href)\s*:\s*\\?[""'])(?<url>(?:https?:\/\/|\/\/|\/)[^\\""'`\s<>]*)(?<suffix>\\?[""'])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JavaScriptHrefPropertyRegex();
}
