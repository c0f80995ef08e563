/*
 * Records a mirror run: the root directory, the pages, each asset's source URL, local path and
 * bytes written, and the manifest file, plus per-file export records.
 */
using System.IO;

namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record MirroredAsset(Uri SourceUrl, string LocalPath, string? ContentType, long BytesWritten, bool FromHarCache);

public sealed record MirrorManifest(
    DateTimeOffset MirroredAtUtc,
    DirectoryInfo MirrorRoot,
    IReadOnlyList<RenderedPage> Pages,
    IReadOnlyList<MirroredAsset> Assets,
    FileInfo ManifestFile);

public sealed record ExportedFile(string RelativePath, string Kind, long BytesWritten);
