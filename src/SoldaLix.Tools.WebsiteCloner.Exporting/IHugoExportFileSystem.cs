namespace SoldaLix.Tools.WebsiteCloner.Exporting;

/// <summary>
/// The file operations the Hugo export uses, so planners and exporters can run against another
/// file system than the physical one.
/// </summary>
public interface IHugoExportFileSystem
{
    string CurrentDirectory { get; }

    string? GetEnvironmentVariable(string variable);

    bool DirectoryExists(string path);

    bool FileExists(string path);

    void CreateDirectory(string path);

    void DeleteFile(string path);

    void DeleteDirectory(string path, bool recursive);

    IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption);

    IEnumerable<string> EnumerateDirectories(string path);

    DateTime GetLastWriteTimeUtc(string path);

    long GetFileLength(string path);

    Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken);

    Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken);

    Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken);
}
