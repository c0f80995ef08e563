namespace SoldaLix.Tools.WebsiteCloner.Exporting;

/// <summary>
/// Finds a ready public tree for a project: a built site (with its index.html) at
/// &lt;reference root&gt;/&lt;project name&gt;/public. The reference root is the folder that
/// WEBSITE_CLONER_REFERENCE_ROOT names, or "reference" under the current directory.
/// </summary>
public sealed class ReferencePublicRootLocator
{
    public const string ReferenceRootEnvironmentVariable = "WEBSITE_CLONER_REFERENCE_ROOT";

    private readonly IHugoExportFileSystem _fileSystem;

    public ReferencePublicRootLocator(IHugoExportFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Returns the public tree's full path, or null when there is none, so the export copies the
    /// mirror instead.
    /// </summary>
    public string? FindReferencePublicRoot(string projectName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);

        var configuredRoot = _fileSystem.GetEnvironmentVariable(ReferenceRootEnvironmentVariable);
        var referenceRoot = string.IsNullOrWhiteSpace(configuredRoot)
            ? Path.Combine(_fileSystem.CurrentDirectory, "reference")
            : configuredRoot;
        var publicRoot = Path.GetFullPath(Path.Combine(referenceRoot, projectName, "public"));

        return _fileSystem.FileExists(Path.Combine(publicRoot, "index.html")) ? publicRoot : null;
    }
}
