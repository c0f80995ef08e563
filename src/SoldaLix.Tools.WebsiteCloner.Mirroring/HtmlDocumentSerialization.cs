/*
 * Turns a parsed AngleSharp document back into HTML text: the doctype followed by the root
 * element's outer HTML. Nodes outside the root element, other than the doctype, are not emitted,
 * and the caller's fallback text is returned when there is no root element.
 */
using AngleSharp.Dom;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

internal static class HtmlDocumentSerialization
{
    public static string Serialize(IDocument document, string fallback)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(fallback);

        string? outerHtml = document.DocumentElement?.OuterHtml;

        if (outerHtml is null)
        {
            return fallback;
        }

        IDocumentType? doctype = document.Doctype;

        return doctype is null
            ? outerHtml
            : SerializeDoctype(doctype) + outerHtml;
    }

    private static string SerializeDoctype(IDocumentType doctype)
    {
        string name = string.IsNullOrWhiteSpace(doctype.Name) ? "html" : doctype.Name;

        if (string.IsNullOrEmpty(doctype.PublicIdentifier) &&
            string.IsNullOrEmpty(doctype.SystemIdentifier))
        {
            return $"<!doctype {name}>";
        }

        // A doctype with only a public identifier still writes an empty quoted system identifier,
        // as in <!doctype html public "x" "">.
        if (!string.IsNullOrEmpty(doctype.PublicIdentifier))
        {
            return $"<!doctype {name} public \"{doctype.PublicIdentifier}\" \"{doctype.SystemIdentifier}\">";
        }

        return $"<!doctype {name} system \"{doctype.SystemIdentifier}\">";
    }
}
