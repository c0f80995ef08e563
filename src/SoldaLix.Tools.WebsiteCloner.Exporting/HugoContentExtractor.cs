/*
 * Turns one HTML page into a title and a Markdown body. The page is parsed with AngleSharp. The
 * title comes from the document title, then the first h1, then the source file name. The content
 * comes from the first matching main-like region, with scripts and similar nodes removed. One
 * StringBuilder is passed down the whole recursive walk from AppendNode. EnsureBlankLine and
 * AppendInlineText look at its last characters to decide spacing, so the order of appends shapes
 * the output. NormalizeMarkdown then tidies the result. When an asset map is given, image and link
 * targets are rewritten through it.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using System.Text;

namespace SoldaLix.Tools.WebsiteCloner.Exporting;

/// <summary>
/// MarkdownBody is either empty or ends with exactly one platform newline, as ToMarkdown
/// guarantees.
/// </summary>
public sealed record HugoExtractedContent(string Title, string MarkdownBody);

public static class HugoContentExtractor
{
    /// <summary>
    /// A null html or a blank sourcePath throws before parsing. sourcePath is read only as the last
    /// title fallback. A null assetMap becomes an empty dictionary, so every lookup in
    /// ResolveAssetPath misses and targets stay as written.
    /// </summary>
    public static HugoExtractedContent Extract(string html, string sourcePath, IReadOnlyDictionary<string, string>? assetMap = null)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        var parser = new HtmlParser();
        var document = parser.ParseDocument(html);
        var title = ExtractTitle(document, sourcePath);
        var content = ExtractContentRegion(document);
        var markdown = ToMarkdown(content, assetMap ?? new Dictionary<string, string>());
        return new HugoExtractedContent(title, markdown);
    }

    private static string ExtractTitle(IDocument document, string sourcePath)
    {
        // Whitespace inside the title is collapsed, so "  Home \n Page " becomes "Home Page". A
        // title that is only whitespace falls through to the h1.
        var title = CollapseWhitespace(document.Title ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(title))
        {
            return title;
        }

        var heading = document.QuerySelector("h1");
        title = CollapseWhitespace(heading?.TextContent ?? string.Empty);
        // With no usable title or h1, "docs/about.html" gives the title "about".
        return string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(sourcePath) : title;
    }

    private static IElement ExtractContentRegion(IDocument document)
    {
        // The first selector that matches wins, and QuerySelector returns the first match in
        // document order. The body and then the root element catch pages that have none of these
        // markers.
        return document.QuerySelector("main")
            ?? document.QuerySelector("article")
            ?? document.QuerySelector("[role='main']")
            ?? document.QuerySelector("#content")
            ?? document.QuerySelector(".content")
            ?? document.Body
            ?? document.DocumentElement;
    }

    private static string ToMarkdown(IElement content, IReadOnlyDictionary<string, string> assetMap)
    {
        // This mutates the parsed document, which is local to this extraction.
        RemoveNonContentNodes(content);
        var builder = new StringBuilder();
        foreach (var child in content.ChildNodes)
        {
            AppendNode(child, builder, assetMap);
        }

        var markdown = NormalizeMarkdown(builder.ToString());
        // An empty result stays empty rather than becoming a lone newline.
        return string.IsNullOrWhiteSpace(markdown) ? string.Empty : markdown + Environment.NewLine;
    }

    private static void RemoveNonContentNodes(IElement content)
    {
        // ToArray takes a snapshot of the matches before any element is removed, so removing
        // elements does not disturb the loop.
        foreach (var element in content.QuerySelectorAll("script,style,noscript,svg,template").ToArray())
        {
            element.Remove();
        }
    }

    /// <summary>
    /// Text nodes go straight to inline text. Comments and other non-element nodes produce nothing.
    /// </summary>
    private static void AppendNode(INode node, StringBuilder builder, IReadOnlyDictionary<string, string> assetMap)
    {
        if (node is IText text)
        {
            AppendInlineText(builder, text.TextContent);
            return;
        }

        if (node is not IElement element)
        {
            return;
        }

        // TagName is lowered because AngleSharp reports HTML tag names in upper case.
        switch (element.TagName.ToLowerInvariant())
        {
            case "h1":
            case "h2":
            case "h3":
            case "h4":
            case "h5":
            case "h6":
                AppendHeading(element, builder);
                break;
            // A paragraph takes the same path as the block containers below: its children are
            // inlined, then a blank line follows when anything was written.
            case "p":
                AppendBlockChildren(element, builder, assetMap);
                break;
            case "div":
            case "nav":
            case "section":
            case "article":
            case "main":
            case "header":
            case "footer":
            case "aside":
                AppendBlockChildren(element, builder, assetMap);
                break;
            // Both list kinds are written with the same "- " bullet.
            case "ul":
            case "ol":
                AppendList(element, builder, assetMap);
                break;
            // An li reached outside a ul or ol still gets a bullet of its own.
            case "li":
                AppendListItem(element, builder, assetMap);
                break;
            case "img":
                AppendImage(element, builder, assetMap);
                break;
            case "a":
                AppendLink(element, builder, assetMap);
                break;
            // This gives a plain line break, which NormalizeMarkdown keeps as a separate line.
            case "br":
                builder.AppendLine();
                break;
            case "blockquote":
                AppendBlockQuote(element, builder, assetMap);
                break;
            // Any other element, such as span, strong or td, is flattened into its children's text
            // and loses its own formatting.
            default:
                AppendChildren(element, builder, assetMap);
                break;
        }
    }

    private static void AppendHeading(IElement element, StringBuilder builder)
    {
        // This is reached only for h1 to h6, so "H3"[1..] is "3" and the heading is written as
        // "### ". The text comes from TextContent, so links or images inside a heading become
        // plain text.
        var level = int.Parse(element.TagName[1..]);
        var text = CollapseWhitespace(element.TextContent);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The blank line before the heading and the one appended after it keep it apart from the
        // surrounding paragraphs.
        EnsureBlankLine(builder);
        builder.Append(new string('#', level)).Append(' ').AppendLine(EscapeMarkdownText(text));
        builder.AppendLine();
    }

    private static void AppendBlockChildren(IElement element, StringBuilder builder, IReadOnlyDictionary<string, string> assetMap)
    {
        // Comparing lengths means an empty block adds no blank lines, so empty wrapper divs do not
        // pile up gaps.
        var start = builder.Length;
        AppendChildren(element, builder, assetMap);
        if (builder.Length > start)
        {
            builder.AppendLine();
            builder.AppendLine();
        }
    }

    private static void AppendChildren(IElement element, StringBuilder builder, IReadOnlyDictionary<string, string> assetMap)
    {
        foreach (var child in element.ChildNodes)
        {
            AppendNode(child, builder, assetMap);
        }
    }

    private static void AppendList(IElement element, StringBuilder builder, IReadOnlyDictionary<string, string> assetMap)
    {
        EnsureBlankLine(builder);
        // Only direct li children are walked, so other direct children of the list produce no
        // output. A list nested inside an item starts after a blank line, and its bullets are not
        // indented.
        foreach (var item in element.Children.Where(static child => child.TagName.Equals("li", StringComparison.OrdinalIgnoreCase)))
        {
            AppendListItem(item, builder, assetMap);
        }

        builder.AppendLine();
    }

    private static void AppendListItem(IElement element, StringBuilder builder, IReadOnlyDictionary<string, string> assetMap)
    {
        // The item's children are inlined after the bullet, and AppendLine ends the item.
        builder.Append("- ");
        foreach (var child in element.ChildNodes)
        {
            AppendNode(child, builder, assetMap);
        }

        builder.AppendLine();
    }

    private static void AppendImage(IElement element, StringBuilder builder, IReadOnlyDictionary<string, string> assetMap)
    {
        // An image without a src produces nothing.
        var src = element.GetAttribute("src");
        if (string.IsNullOrWhiteSpace(src))
        {
            return;
        }

        var alt = CollapseWhitespace(element.GetAttribute("alt") ?? string.Empty);
        // A src of "img/My Pic.png" with no map entry and alt "Logo" becomes
        // "![Logo](img/My%20Pic.png)".
        AppendInlineText(builder, $"![{EscapeMarkdownText(alt)}]({EscapeMarkdownDestination(ResolveAssetPath(src, assetMap))})");
    }

    private static void AppendLink(IElement element, StringBuilder builder, IReadOnlyDictionary<string, string> assetMap)
    {
        var href = element.GetAttribute("href");
        // The link text comes from TextContent, so an image inside a link does not become Markdown
        // of its own.
        var text = CollapseWhitespace(element.TextContent);
        if (string.IsNullOrWhiteSpace(href))
        {
            // Without an href, only the text is kept.
            AppendInlineText(builder, text);
            return;
        }

        var normalized = ResolveAssetPath(href, assetMap);
        // A link with an href but no text, such as an image-only link, is written as the bare
        // resolved target.
        AppendInlineText(builder, string.IsNullOrWhiteSpace(text) ? normalized : $"[{EscapeMarkdownText(text)}]({EscapeMarkdownDestination(normalized)})");
    }

    private static void AppendBlockQuote(IElement element, StringBuilder builder, IReadOnlyDictionary<string, string> assetMap)
    {
        // The quote is rendered into its own builder, so it can be normalized and then prefixed
        // line by line without touching the outer output.
        var nested = new StringBuilder();
        AppendChildren(element, nested, assetMap);
        var text = NormalizeMarkdown(nested.ToString());
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        EnsureBlankLine(builder);
        // NormalizeMarkdown ends its lines with the platform's newline, so the split uses the same
        // one and no line keeps a carriage return.
        foreach (var line in text.Split(Environment.NewLine))
        {
            builder.Append("> ").AppendLine(line);
        }

        builder.AppendLine();
    }

    private static void AppendInlineText(StringBuilder builder, string value)
    {
        // A space goes between adjacent inline pieces only where the source has whitespace between
        // them, unless one is already there or the previous character opens a bracket or quote. So
        // a link followed by "," stays "[a](b),", and a piece after "(" still starts right after it.
        if (value.Length > 0 && char.IsWhiteSpace(value[0]) && builder.Length > 0 && !char.IsWhiteSpace(builder[^1]) && !IsTrailingOpeningCharacter(builder[^1]))
        {
            builder.Append(' ');
        }

        // A value that is only whitespace stops here after contributing at most the single
        // separating space added above.
        var text = CollapseWhitespace(value);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        builder.Append(text);
        // The check uses the raw value, so "word " leaves a trailing space and the next inline
        // piece stays separated.
        if (char.IsWhiteSpace(value[^1]))
        {
            builder.Append(' ');
        }
    }

    /// <summary>
    /// Three lookups are tried in order: the path without leading slashes, the same path with
    /// exactly one leading slash, then the bare file name. The query and fragment are re-attached
    /// to any match. For "/css/site.css?v=3" with "css/site.css" mapped to "/a/site.css", the
    /// result is "/a/site.css?v=3". The file-name step matches any path ending in that name,
    /// including an absolute URL. With no match, the slash-normalized, trimmed input is returned,
    /// suffix included.
    /// </summary>
    private static string ResolveAssetPath(string value, IReadOnlyDictionary<string, string> assetMap)
    {
        var normalized = value.Replace('\\', '/').Trim();
        var (path, suffix) = SplitUrlSuffix(normalized);
        var trimmed = path.TrimStart('/');
        if (assetMap.TryGetValue(trimmed, out var mapped))
        {
            return mapped + suffix;
        }

        if (assetMap.TryGetValue("/" + trimmed, out mapped))
        {
            return mapped + suffix;
        }

        var fileName = Path.GetFileName(trimmed);
        return assetMap.TryGetValue(fileName, out mapped) ? mapped + suffix : normalized;
    }

    private static (string Path, string Suffix) SplitUrlSuffix(string value)
    {
        var end = value.Length;
        // The path ends at the earlier of '#' and '?'. "a.html?x=1#top" splits into "a.html" and
        // "?x=1#top". "a#b?c" splits into "a" and "#b?c", because the '?' falls after the '#'.
        var hash = value.IndexOf('#', StringComparison.Ordinal);
        if (hash >= 0)
        {
            end = hash;
        }

        var query = value.IndexOf('?', StringComparison.Ordinal);
        if (query >= 0 && query < end)
        {
            end = query;
        }

        return (value[..end], value[end..]);
    }

    private static string CollapseWhitespace(string value)
    {
        // A null separator splits on any whitespace, and the empty pieces are dropped. The result
        // therefore has single spaces, no leading or trailing space, and is empty for
        // all-whitespace input.
        return string.Join(' ', value.Replace('\u00A0', ' ').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Line endings are unified to '\n' before splitting, so CR, LF and CRLF input all behave
    /// alike.
    /// </summary>
    private static string NormalizeMarkdown(string markdown)
    {
        var lines = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n')
            .Select(static line => CollapseHorizontalWhitespace(line).TrimEnd())
            .ToArray();

        var builder = new StringBuilder();
        var blankRun = 0;
        // Only the first blank line in a run is kept, so "a\n\n\n\nb" becomes "a", "", "b".
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                blankRun++;
                if (blankRun > 1)
                {
                    continue;
                }
            }
            else
            {
                blankRun = 0;
            }

            // Trimming each line drops any leading indentation. The final Trim removes blank lines
            // at either end.
            builder.AppendLine(line.Trim());
        }

        return builder.ToString().Trim();
    }

    private static string CollapseHorizontalWhitespace(string value)
    {
        var builder = new StringBuilder(value.Length);
        var lastSpace = false;
        foreach (var ch in value)
        {
            // Newlines are not in this set, so only horizontal runs collapse to one space.
            if (ch is '\t' or ' ' or '\f' or '\v' or '\u00A0')
            {
                if (!lastSpace)
                {
                    builder.Append(' ');
                }

                lastSpace = true;
                continue;
            }

            builder.Append(ch);
            lastSpace = false;
        }

        return builder.ToString();
    }

    private static string EscapeMarkdownText(string value)
    {
        // Only square brackets are escaped, so characters such as '*' or '_' pass through
        // unchanged.
        return value
            .Replace("[", "\\[", StringComparison.Ordinal)
            .Replace("]", "\\]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Percent-encodes the characters that would end or break a Markdown link destination, so a
    /// file name with spaces or parentheses still links to that file.
    /// </summary>
    private static string EscapeMarkdownDestination(string value)
    {
        // "my file (1).png" becomes "my%20file%20%281%29.png".
        return value
            .Replace(" ", "%20", StringComparison.Ordinal)
            .Replace("(", "%28", StringComparison.Ordinal)
            .Replace(")", "%29", StringComparison.Ordinal);
    }

    /// <summary>
    /// This makes the builder end in a blank line, except when it is empty, so output never starts
    /// with blank lines. With '\n' newlines, "x" becomes "x\n\n". With "\r\n" newlines, a builder
    /// already ending in "\r\n\r\n" gets one more, because [^2] is '\r'. NormalizeMarkdown later
    /// collapses such extra blank lines.
    /// </summary>
    private static void EnsureBlankLine(StringBuilder builder)
    {
        if (builder.Length == 0)
        {
            return;
        }

        if (builder[^1] != '\n')
        {
            builder.AppendLine();
        }

        if (builder.Length > 1 && builder[^2] != '\n')
        {
            builder.AppendLine();
        }
    }

    private static bool IsTrailingOpeningCharacter(char character)
    {
        return character is '(' or '[' or '{' or '"' or '\'';
    }
}
