/*
 * Defines the inputs a mirror rewriter receives for one fetched resource, and the asynchronous
 * contract that turns that resource's bytes into rewritten bytes.
 */
namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// The local-path set and the path maps default to null, so any consumer must treat each one as
/// possibly absent.
/// </summary>
public sealed record MirrorRewriteContext(
    Uri SourceUrl,
    string RelativePath,
    string ContentType,
    bool IsPage,
    Uri? BaseUrl = null,
    bool DisableHydration = false,
    IReadOnlySet<string>? KnownLocalPaths = null,
    IReadOnlyDictionary<string, string>? KnownLocalPathAliases = null,
    IReadOnlyDictionary<string, string>? KnownAssetLocalPaths = null,
    bool PreserveUnknownAssetReferences = false);

public interface IMirrorContentRewriter
{
    ValueTask<byte[]> RewriteAsync(
        MirrorRewriteContext context,
        byte[] content,
        CancellationToken cancellationToken = default);
}
