using SoldaLix.Tools.WebsiteCloner.Core.Projects;

namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Bundles one Hugo export: the project, the mirror to export, and the folder the site is written
/// to, which the export empties first.
/// </summary>
public sealed record HugoExportRequest(
    SiteProject Project,
    DirectoryInfo MirrorRoot,
    DirectoryInfo DestinationRoot,
    HugoExportOptions Options);

/// <summary>
/// Bundles one page-package export: the mirror manifest whose first page is packaged, and the
/// folder the package is written to.
/// </summary>
public sealed record PagePackageExportRequest(
    FileInfo MirrorManifestFile,
    DirectoryInfo DestinationRoot,
    PagePackageExportOptions Options);
