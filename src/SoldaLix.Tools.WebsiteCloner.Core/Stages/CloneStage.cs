namespace SoldaLix.Tools.WebsiteCloner.Core.Stages;

/// <summary>
/// The stage a progress report comes from. The spider's crawl and the Hugo export are the page
/// fetch and the artifact writing under the names their stages use.
/// </summary>
public enum CloneStage
{
    DiscoverLinks,
    FetchPage,
    Spider = FetchPage,
    ScanResources,
    DownloadAssets,
    RewriteHtml,
    WriteArtifacts,
    ExportingHugo = WriteArtifacts,
    Complete
}
