/*
 * Implements IHugoExportFileSystem directly over System.IO and the process environment, passing
 * each call through without extra checks, so export code reaches the real disk through the
 * interface.
 */
namespace SoldaLix.Tools.WebsiteCloner.Exporting;

public sealed class PhysicalHugoExportFileSystem : IHugoExportFileSystem
{
    public string CurrentDirectory => Directory.GetCurrentDirectory();

    public string? GetEnvironmentVariable(string variable)
    {
        return Environment.GetEnvironmentVariable(variable);
    }

    public bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }

    public void DeleteFile(string path)
    {
        File.Delete(path);
    }

    public void DeleteDirectory(string path, bool recursive)
    {
        // With recursive false, Directory.Delete throws IOException on a non-empty directory.
        Directory.Delete(path, recursive);
    }

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
    {
        return Directory.EnumerateFiles(path, searchPattern, searchOption);
    }

    public IEnumerable<string> EnumerateDirectories(string path)
    {
        return Directory.EnumerateDirectories(path);
    }

    public DateTime GetLastWriteTimeUtc(string path)
    {
        return File.GetLastWriteTimeUtc(path);
    }

    public long GetFileLength(string path)
    {
        // FileInfo.Length throws FileNotFoundException when the file is missing.
        return new FileInfo(path).Length;
    }

    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken)
    {
        return File.ReadAllTextAsync(path, cancellationToken);
    }

    public Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken)
    {
        // Replaces any existing file at the path.
        return File.WriteAllTextAsync(path, contents, cancellationToken);
    }

    public async Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        // File.Create truncates an existing destination and needs its directory to exist already;
        // both streams are disposed asynchronously when the method ends, the destination before
        // the source.
        await using var source = File.OpenRead(sourcePath);
        await using var destination = File.Create(destinationPath);
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }
}
