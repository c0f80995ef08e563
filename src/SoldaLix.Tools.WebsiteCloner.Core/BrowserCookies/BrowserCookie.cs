namespace SoldaLix.Tools.WebsiteCloner.BrowserCookies;

/// <summary>
/// One cookie to send with the clone's requests; ExpiresUtc is null for a session cookie and
/// SameSite is the attribute's text, or null when unset.
/// </summary>
public sealed record BrowserCookie(
    string Name,
    string Value,
    string Host,
    string Path,
    DateTimeOffset? ExpiresUtc = null,
    bool HttpOnly = false,
    bool Secure = false,
    string? SameSite = null);

/// <summary>
/// Supplies the cookies that apply to a URL, such as a signed-in browser profile's.
/// </summary>
public interface IBrowserCookieProvider
{
    Task<IReadOnlyList<BrowserCookie>> GetCookiesAsync(Uri url, CancellationToken cancellationToken = default);
}

/// <summary>
/// The provider used when none is given: no cookies for any URL.
/// </summary>
public sealed class EmptyBrowserCookieProvider : IBrowserCookieProvider
{
    public static EmptyBrowserCookieProvider Instance { get; } = new();

    private EmptyBrowserCookieProvider()
    {
    }

    public Task<IReadOnlyList<BrowserCookie>> GetCookiesAsync(Uri url, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<BrowserCookie>>([]);
}

public static class BrowserCookieHeaderFormatter
{
    /// <summary>
    /// Builds a Cookie header value, "name=value; other=value"; cookies without a name are left
    /// out, and no cookies give an empty string.
    /// </summary>
    public static string Format(IReadOnlyList<BrowserCookie> cookies)
    {
        ArgumentNullException.ThrowIfNull(cookies);
        return string.Join("; ", cookies
            .Where(cookie => !string.IsNullOrWhiteSpace(cookie.Name))
            .Select(cookie => $"{cookie.Name}={cookie.Value}"));
    }
}
