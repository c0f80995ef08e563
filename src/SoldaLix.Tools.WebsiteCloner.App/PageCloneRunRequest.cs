/*
 * Carries the start URL and destination folder for a single-page clone.
 */
namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed record PageCloneRunRequest(
    Uri StartUrl,
    DirectoryInfo DestinationRoot);
