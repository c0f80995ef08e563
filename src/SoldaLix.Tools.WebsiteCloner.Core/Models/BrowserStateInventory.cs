/*
 * Summarizes captured browser state as cookie origins plus per-origin storage counts.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record BrowserStateInventory(
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<Uri> CookieOrigins,
    IReadOnlyList<BrowserStorageOrigin> StorageOrigins)
{
    public bool HasCookies => CookieOrigins.Count > 0;

    /// <summary>
    /// True if any origin has any positive count; an empty list gives false.
    /// </summary>
    public bool HasStorage => StorageOrigins.Any(origin =>
        origin.LocalStorageEntries > 0
        || origin.SessionStorageEntries > 0
        || origin.IndexedDbDatabases > 0
        || origin.CacheStorageEntries > 0);
}
