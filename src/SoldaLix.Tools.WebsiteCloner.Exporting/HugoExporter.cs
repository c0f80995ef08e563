/*
 * Builds a Hugo site folder from a mirrored website. ExportAsync first checks that the mirror and
 * destination are distinct roots, then empties the destination. It copies a static tree into
 * static/, taken from a reference public root found for the project name or else from the mirror.
 * HTML page links are rewritten during the copy when the base URL is absolute. Planned site files
 * are then written. Each HTML page from the chosen source is read to extract a title and front
 * matter, and the pages and static assets go into an indented JSON manifest. All disk access goes
 * through the injected file system.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;
using System.Text.Json;

namespace SoldaLix.Tools.WebsiteCloner.Exporting;

public sealed class HugoExporter : IHugoExporter
{
    private readonly IHugoExportFileSystem _fileSystem;
    /// <summary>
    /// The locator is built over the same file system, so tests that inject a file system also
    /// control where reference roots are found.
    /// </summary>
    private readonly ReferencePublicRootLocator _referencePublicRootLocator;
    private readonly Action<string>? _log;
    private readonly IProgress<CloneProgress>? _progress;

    /// <summary>
    /// Uses the physical file system, with no log and no progress reporting.
    /// </summary>
    public HugoExporter()
        : this((Action<string>?)null)
    {
    }

    public HugoExporter(Action<string>? log)
        : this(new PhysicalHugoExportFileSystem(), log)
    {
    }

    /// <summary>
    /// Logging and progress are optional; every use of them is null-conditional.
    /// </summary>
    public HugoExporter(IHugoExportFileSystem fileSystem, Action<string>? log = null, IProgress<CloneProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        _fileSystem = fileSystem;
        _referencePublicRootLocator = new ReferencePublicRootLocator(fileSystem);
        _log = log;
        _progress = progress;
    }

    public async Task<HugoExportManifest> ExportAsync(HugoExportRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var mirrorRoot = request.MirrorRoot.FullName;
        var destinationRoot = request.DestinationRoot.FullName;
        var staticRoot = Path.Combine(destinationRoot, "static");
        var layoutsRoot = Path.Combine(destinationRoot, "layouts");
        Log("hugo export start: " + destinationRoot);
        _progress?.Report(new CloneProgress(CloneStage.ExportingHugo, 0, null, "Preparing website export"));
        // This check runs before PrepareDestination, which deletes every file and subdirectory
        // under the destination.
        HugoExportRootSafety.ValidateDistinctRoots(mirrorRoot, destinationRoot);
        PrepareDestination(destinationRoot);
        Log("hugo export destination prepared: " + destinationRoot);
        _fileSystem.CreateDirectory(staticRoot);
        _fileSystem.CreateDirectory(layoutsRoot);

        var referencePublicRoot = _referencePublicRootLocator.FindReferencePublicRoot(request.Project.Name);
        var manifestSourceRoot = mirrorRoot;
        // When a reference root is found, pages are read from the copied static tree, not the
        // mirror. The HTML they are extracted from is then the copied version, rewritten when the
        // base URL allows it.
        if (referencePublicRoot is not null)
        {
            Log("hugo export static source: " + referencePublicRoot);
            await CopyStaticPublicTreeAsync(referencePublicRoot, staticRoot, request.Options.BaseUrl, cancellationToken).ConfigureAwait(false);
            manifestSourceRoot = staticRoot;
        }
        else
        {
            Log("hugo export static source: " + mirrorRoot);
            await CopyStaticPublicTreeAsync(mirrorRoot, staticRoot, request.Options.BaseUrl, cancellationToken).ConfigureAwait(false);
        }

        await WriteSiteFilesAsync(destinationRoot, request.Options, cancellationToken).ConfigureAwait(false);
        Log("hugo export site files written");

        // The list is materialized so its length can serve as the progress total.
        var htmlFiles = EnumerateHtmlFiles(manifestSourceRoot).ToArray();
        var pages = new List<HugoContentPage>();
        foreach (var htmlFile in htmlFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var html = await _fileSystem.ReadAllTextAsync(htmlFile.HtmlPath, cancellationToken).ConfigureAwait(false);
            // No asset map is passed, so targets inside the extracted content stay as written.
            var extracted = HugoContentExtractor.Extract(html, htmlFile.HtmlPath);
            var frontMatter = HugoFrontMatter.Build(
                extracted.Title,
                _fileSystem.GetLastWriteTimeUtc(htmlFile.HtmlPath),
                request.Options.Draft,
                htmlFile.RelativeHtmlPath);
            pages.Add(new HugoContentPage(htmlFile.RelativeHtmlPath, htmlFile.ContentPath, extracted.Title, string.Empty, frontMatter));
            Log("hugo export page: " + htmlFile.RelativeHtmlPath + " -> " + htmlFile.ContentPath);
            // After the third of ten pages, this reports 3 with a total of 10 and "Exported 3 of
            // 10 pages".
            _progress?.Report(new CloneProgress(CloneStage.ExportingHugo, pages.Count, htmlFiles.Length, $"Exported {pages.Count} of {htmlFiles.Length} pages"));
        }

        // The manifest is written last and lies outside static/, so it never lists itself as an
        // asset.
        var manifestPath = Path.Combine(destinationRoot, "hugo-export-manifest.v2.json");
        var manifest = new HugoExportManifest(
            DateTimeOffset.UtcNow,
            request.DestinationRoot,
            pages,
            BuildAssetManifest(staticRoot),
            new FileInfo(manifestPath));

        await _fileSystem.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(ToManifestJson(manifest), ManifestJsonOptions), cancellationToken).ConfigureAwait(false);
        Log($"hugo export complete: pages={pages.Count} assets={manifest.Assets.Count}");

        return manifest;
    }

    /// <summary>
    /// A missing source root yields no pages rather than an error. Only .html and .htm files,
    /// matched case-insensitively, go to the planner.
    /// </summary>
    private IReadOnlyList<HugoContentPagePlan> EnumerateHtmlFiles(string mirrorRoot)
    {
        if (!_fileSystem.DirectoryExists(mirrorRoot))
        {
            return Array.Empty<HugoContentPagePlan>();
        }

        var files = _fileSystem.EnumerateFiles(mirrorRoot, "*", SearchOption.AllDirectories)
            .Where(IsHtml);

        return HugoSiteFilePlanner.PlanContentPages(mirrorRoot, files);
    }

    private void PrepareDestination(string destinationRoot)
    {
        // A file sitting at the destination path stops the export before anything is created or
        // deleted.
        if (_fileSystem.FileExists(destinationRoot))
        {
            throw new IOException("Hugo export destination is a file: " + destinationRoot);
        }

        _fileSystem.CreateDirectory(destinationRoot);

        // The root directory itself is kept. Top-level files are removed first, then each
        // subdirectory recursively, in ordinal order so the sequence of deletions is
        // deterministic.
        foreach (var file in _fileSystem.EnumerateFiles(destinationRoot, "*", SearchOption.TopDirectoryOnly)
                     .OrderBy(static path => path, StringComparer.Ordinal))
        {
            _fileSystem.DeleteFile(file);
        }

        foreach (var directory in _fileSystem.EnumerateDirectories(destinationRoot)
                     .OrderBy(static path => path, StringComparer.Ordinal))
        {
            _fileSystem.DeleteDirectory(directory, recursive: true);
        }
    }

    private async Task CopyStaticPublicTreeAsync(string mirrorRoot, string staticRoot, string baseUrl, CancellationToken cancellationToken)
    {
        if (!_fileSystem.DirectoryExists(mirrorRoot))
        {
            return;
        }

        var copies = _fileSystem.EnumerateFiles(mirrorRoot, "*", SearchOption.AllDirectories);
        var plannedCopies = HugoStaticFilePlanner.PlanStaticCopies(mirrorRoot, staticRoot, copies);
        // The full list of HTML relative paths is passed to the rewriter for every page, so it can
        // tell which links point at exported pages.
        var htmlPaths = plannedCopies
            .Where(static copy => IsHtml(copy.RelativePath))
            .Select(static copy => copy.RelativePath)
            .ToArray();
        // A base URL such as "/blog/", or an empty one, is not absolute. In that case every file,
        // HTML included, is copied as is.
        var rewritePageLinks = Uri.TryCreate(baseUrl, UriKind.Absolute, out var siteBaseUrl);
        foreach (var copy in plannedCopies)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The null-forgiving operator assumes each planned destination has a parent directory.
            _fileSystem.CreateDirectory(Path.GetDirectoryName(copy.DestinationPath)!);
            if (rewritePageLinks && IsHtml(copy.RelativePath))
            {
                var text = await _fileSystem.ReadAllTextAsync(copy.SourcePath, cancellationToken).ConfigureAwait(false);
                text = HugoStaticHtmlRewriter.RewriteKnownPageLinks(text, siteBaseUrl!, htmlPaths, copy.RelativePath);
                await _fileSystem.WriteAllTextAsync(copy.DestinationPath, text, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _fileSystem.CopyFileAsync(copy.SourcePath, copy.DestinationPath, cancellationToken).ConfigureAwait(false);
            }

            Log("hugo export copy: " + copy.RelativePath);
        }
    }

    private async Task WriteSiteFilesAsync(string destinationRoot, HugoExportOptions options, CancellationToken cancellationToken)
    {
        foreach (var file in HugoSiteFilePlanner.PlanSiteFiles(options))
        {
            // Planned relative paths are converted to local form before being joined with the
            // destination root.
            var destination = Path.Combine(destinationRoot, HugoPathMapper.ToLocalPath(file.RelativePath));
            _fileSystem.CreateDirectory(Path.GetDirectoryName(destination)!);
            await _fileSystem.WriteAllTextAsync(destination, file.Contents, cancellationToken).ConfigureAwait(false);
            Log("hugo export write: " + file.RelativePath);
        }
    }

    private void Log(string message)
    {
        _log?.Invoke(message);
    }

    private IReadOnlyList<ExportedFile> BuildAssetManifest(string staticAssetRoot)
    {
        // A missing static root gives an empty asset list. Otherwise each file's length is read
        // and passed to the planner with its full path.
        var fullRoot = Path.GetFullPath(staticAssetRoot);
        if (!_fileSystem.DirectoryExists(fullRoot))
        {
            return Array.Empty<ExportedFile>();
        }

        var entries = _fileSystem.EnumerateFiles(fullRoot, "*", SearchOption.AllDirectories)
            .Select(path => new HugoExportFileEntry(path, _fileSystem.GetFileLength(path)));

        return HugoStaticFilePlanner.PlanAssetManifest(fullRoot, entries);
    }

    private static bool IsHtml(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".htm", StringComparison.OrdinalIgnoreCase);
    }

    private static object ToManifestJson(HugoExportManifest manifest)
    {
        // The anonymous type fixes the JSON property names, because no naming policy is set. Pages
        // and assets are projected to just these fields.
        return new
        {
            target = "hugo",
            exportedAtUtc = manifest.ExportedAtUtc,
            destinationRoot = manifest.DestinationRoot.FullName,
            manifestFile = manifest.ManifestFile.FullName,
            pages = manifest.Pages.Select(page => new
            {
                sourceUrl = page.SourceUrl,
                contentPath = page.ContentPath,
                title = page.Title,
                frontMatter = page.FrontMatter
            }),
            assets = manifest.Assets.Select(asset => new
            {
                relativePath = asset.RelativePath,
                kind = asset.Kind,
                bytesWritten = asset.BytesWritten
            })
        };
    }

    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        WriteIndented = true
    };
}
