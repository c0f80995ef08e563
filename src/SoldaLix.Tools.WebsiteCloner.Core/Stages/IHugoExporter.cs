using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Stages;

/// <summary>
/// The website export stage: turns a mirror into a Hugo site and writes its export manifest.
/// </summary>
public interface IHugoExporter
{
    Task<HugoExportManifest> ExportAsync(HugoExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// The page export stage: packages one mirrored page as an HTML file beside a folder of its
/// assets.
/// </summary>
public interface IPagePackageExporter
{
    Task<PagePackageExportResult> ExportAsync(PagePackageExportRequest request, CancellationToken cancellationToken = default);
}
