namespace SoldaLix.Tools.WebsiteCloner.Core;

public static class HttpUrlParser
{
    public static Uri Parse(string value, string valueDescription = "URL")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        ArgumentException.ThrowIfNullOrWhiteSpace(valueDescription);

        // TryParse rejects a null or whitespace value before this throw, so the message always
        // names a non-empty input.
        if (!TryParse(value, out var uri))
        {
            throw new FormatException($"'{value}' is not a valid HTTP URL for {valueDescription}.");
        }

        return uri;
    }

    public static bool TryParse(string? value, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Input without a scheme, such as "example.com/path", is assumed to be HTTPS; any input
        // containing "://" keeps its own scheme and is then checked.
        var candidate = value.Trim();
        if (!candidate.Contains("://", StringComparison.Ordinal))
        {
            candidate = $"https://{candidate}";
        }

        // Only http and https pass, and the host must be "localhost", contain a dot, or parse as
        // an IP address, so a bare word like "intranet" is refused.
        return Uri.TryCreate(candidate, UriKind.Absolute, out uri)
               && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                   || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
               && (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                   || uri.Host.Contains('.', StringComparison.Ordinal)
                   || System.Net.IPAddress.TryParse(uri.Host, out _));
    }

    public static bool StartsWithHttpScheme(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var trimmed = value.TrimStart();
        return trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }
}
