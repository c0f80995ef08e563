/*
 * Plans which mirror files are copied into the Hugo static folder and describes the copied result
 * as a manifest. PlanStaticCopies drops files for which OperationalMirrorFilePolicy returns true.
 * It maps each remaining file to the same relative location under the static root.
 * PlanAssetManifest lists files under the static asset root as pages or assets, with their sizes.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Exporting;

public sealed record HugoExportFileEntry(string FullPath, long Length);

public sealed record HugoStaticFileCopy(
    string SourcePath,
    string RelativePath,
    string DestinationPath);

public static class HugoStaticFilePlanner
{
    public static IReadOnlyList<HugoStaticFileCopy> PlanStaticCopies(
        string sourceRoot,
        string staticRoot,
        IEnumerable<string> sourceFiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(staticRoot);
        ArgumentNullException.ThrowIfNull(sourceFiles);

        // Filtering runs before sorting; the result is ordered ordinally by full source path.
        return sourceFiles
            .Where(file => !OperationalMirrorFilePolicy.IsOperationalMirrorFile(
                sourceRoot,
                file))
            .OrderBy(file => file, StringComparer.Ordinal)
            .Select(file =>
            {
                var relative = HugoPathMapper.GetPortableRelativePath(
                    sourceRoot,
                    file);
                // With sourceRoot C:\m, file C:\m\css\a.css and staticRoot C:\out\static, relative
                // is "css/a.css" and the destination is C:\out\static\css\a.css.
                var destination = Path.Combine(
                    staticRoot,
                    HugoPathMapper.ToLocalPath(relative));

                return new HugoStaticFileCopy(
                    file,
                    relative,
                    destination);
            })
            .ToArray();
    }

    public static IReadOnlyList<ExportedFile> PlanAssetManifest(
        string staticAssetRoot,
        IEnumerable<HugoExportFileEntry> staticFiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(staticAssetRoot);
        ArgumentNullException.ThrowIfNull(staticFiles);

        // Manifest paths are prefixed "static/" and use forward slashes whatever the platform.
        var root = Path.GetFullPath(staticAssetRoot);

        return staticFiles
            .OrderBy(file => file.FullPath, StringComparer.Ordinal)
            .Select(file => new ExportedFile(
                "static/" + HugoPathMapper.GetPortableRelativePath(root, file.FullPath),
                IsHtml(file.FullPath) ? "page" : "asset",
                file.Length))
            .ToArray();
    }

    private static bool IsHtml(string path)
    {
        var extension = Path.GetExtension(path);

        // Only .html and .htm, in any case, count as pages; every other file, including files
        // without an extension, is an asset.
        return string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".htm", StringComparison.OrdinalIgnoreCase);
    }
}
