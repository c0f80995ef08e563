namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// One asset a Req 7.2.2 manifest edge or Req 7.2.7 bootstrap enumerates - the
/// per-asset shape the stage 2/3's comparator diffs. <see cref="IntegrityHash"/> is
/// the SHA-256 hex of the asset's bytes.
/// </summary>
/// <param name="Url">The asset's absolute <see cref="Uri"/> as the page references it.</param>
/// <param name="ContentType">
/// The recorded response Content-Type. <see langword="null"/> for rows the bootstrap
/// couldn't determine a type for (404 stubs, error pages).
/// </param>
/// <param name="IntegrityHash">
/// The lower-hex SHA-256 of the asset's persisted on-disk bytes.
/// </param>
/// <param name="LocalPath">The copy-tree-relative path the asset was written to, or <see langword="null"/> for dry-run and protocol/mailto-skipped assets.</param>
internal sealed record CrawlChangeAsset(
   Uri Url,
   string? ContentType = null,
   string? IntegrityHash = null,
   string? LocalPath = null)
{
   /// <summary>
   /// Stable equality over two asset sets - order-independent by URL,
   /// content type, integrity hash, and local path.
   /// </summary>
   public static bool SameAssetSet(
      IReadOnlyList<CrawlChangeAsset> oldAssets,
      IReadOnlyList<CrawlChangeAsset> newAssets)
   {
      ArgumentNullException.ThrowIfNull(oldAssets);
      ArgumentNullException.ThrowIfNull(newAssets);

      // Each asset is flattened to one string and the set is sorted case-insensitively, so two
      // lists holding the same rows in different orders compare equal. Duplicates count: two
      // identical rows do not match one.
      var oldValues = oldAssets.Select(StableValue).OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
         .ToArray();
      var newValues = newAssets.Select(StableValue).OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
         .ToArray();
      // Comparison ignores case, so hashes or paths differing only in letter case count as the
      // same asset.
      return oldValues.AsSpan().SequenceEqual(newValues, StringComparer.OrdinalIgnoreCase);
   }

   internal static string StableValue(CrawlChangeAsset asset) =>
      string.Join(
         "|",
         asset.Url.AbsoluteUri,
         asset.ContentType ?? string.Empty,
         asset.IntegrityHash ?? string.Empty,
         asset.LocalPath ?? string.Empty);
}
