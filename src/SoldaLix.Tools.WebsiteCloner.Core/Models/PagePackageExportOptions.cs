namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Represents page package export options.
/// </summary>
/// <param name="AssetFolderSuffix">The value for asset folder suffix. The default is <c>_files</c>.</param>
public sealed record PagePackageExportOptions
{

    /// <summary>
    /// Gets the value for asset folder suffix.
    /// </summary>
    /// <value>The current <see cref="AssetFolderSuffix"/> value. The default value is <c>"_files"</c>.</value>
    public string AssetFolderSuffix { get; init; } = "_files";
}
