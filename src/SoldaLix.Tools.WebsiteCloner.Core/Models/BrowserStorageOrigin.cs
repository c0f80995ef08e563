/*
 * Holds per-origin counts of stored entries for each browser storage kind.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record BrowserStorageOrigin(
    Uri Origin,
    int LocalStorageEntries,
    int SessionStorageEntries,
    int IndexedDbDatabases,
    int CacheStorageEntries);
