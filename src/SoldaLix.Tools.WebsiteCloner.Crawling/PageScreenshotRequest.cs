/*
 * Immutable settings for one viewport screenshot: its size, full-page flag and output file.
 */
namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed record PageScreenshotRequest(
    string ViewportName,
    int Width,
    int Height,
    bool FullPage,
    FileInfo TargetFile,
    string RelativePath);
