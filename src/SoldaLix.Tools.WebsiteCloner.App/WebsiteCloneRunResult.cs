/*
 * Reports a clone run's result: whether the crawl changed, four required manifest and report
 * files, and optional replay, pattern, traffic and directory outputs that default to null.
 */
namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed record WebsiteCloneRunResult(
    Uri StartUrl,
    bool CrawlChanged,
    FileInfo CrawlManifestFile,
    FileInfo MirrorManifestFile,
    FileInfo HugoManifestFile,
    FileInfo ChangeReportFile,
    FileInfo? ReplayManifestFile = null,
    FileInfo? PatternSelectionFile = null,
    FileInfo? TrafficCaptureManifestFile = null,
    DirectoryInfo? TempWorkRoot = null,
    DirectoryInfo? PublishedExportRoot = null);
