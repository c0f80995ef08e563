/*
 * Checks a remote installer feed for a newer version than the installed app. CheckAsync downloads
 * the manifest, ParseAvailableVersion reads the root element's Version attribute, and
 * IsUpdateAvailable compares the two versions after padding both to four parts. The manifest is
 * saved to the cache directory only when the feed is newer. The path returned in the result is
 * what LaunchInstaller expects later, when it opens the file through the shell.
 */
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;

namespace SoldaLix.Tools.WebsiteCloner.Maui;

public static class ManualUpdateService
{
    public const string FeedUri = "https://downloads.example/desktop/WebsiteCloner/WebsiteCloner.appinstaller";

    public static string GetManifestPath(string? cacheDirectory = null) => Path.Combine(cacheDirectory ?? FileSystem.CacheDirectory, "WebsiteCloner.appinstaller");

    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Throws rather than guessing when the app's version string does not parse, so no
        // comparison runs against an unknown version.
        if (!Version.TryParse(AppInfo.Current.VersionString, out Version? installedVersion))
        {
            throw new InvalidDataException("The installed application version could not be read.");
        }

        using HttpClient httpClient = new();
        return await CheckAsync(httpClient, installedVersion, FileSystem.CacheDirectory, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<UpdateCheckResult> CheckAsync(HttpClient httpClient, Version installedVersion, string cacheDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(installedVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheDirectory);

        string manifestPath = GetManifestPath(cacheDirectory);
        // The parent directory is created first so the later write cannot fail on a missing cache
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);

        using HttpResponseMessage response = await httpClient.GetAsync(FeedUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A non-success status throws here, before the body is read or anything is written.
        response.EnsureSuccessStatusCode();
        byte[] manifestBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        Version availableVersion = ParseAvailableVersion(manifestBytes);
        bool updateAvailable = IsUpdateAvailable(installedVersion, availableVersion);

        if (updateAvailable)
        {
            await File.WriteAllBytesAsync(manifestPath, manifestBytes, cancellationToken).ConfigureAwait(false);
        }

        // The manifest path is null when no update is found, since nothing was written.
        return new UpdateCheckResult(NormalizeVersion(installedVersion), availableVersion, updateAvailable, updateAvailable ? manifestPath : null);
    }

    public static Version ParseAvailableVersion(ReadOnlyMemory<byte> manifest)
    {
        using MemoryStream stream = new(manifest.ToArray(), writable: false);
        // DTDs are refused and no resolver is set, so the manifest's external entities are not
        // resolved.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using XmlReader reader = XmlReader.Create(stream, settings);
        // A missing root or a missing Version attribute yields null, which fails TryParse below
        // and throws.
        string? value = XDocument.Load(reader, LoadOptions.None).Root?.Attribute("Version")?.Value;
        if (!Version.TryParse(value, out Version? version))
        {
            throw new InvalidDataException("The update feed does not contain a valid version.");
        }

        return NormalizeVersion(version);
    }

    public static bool IsUpdateAvailable(Version installedVersion, Version availableVersion)
    {
        ArgumentNullException.ThrowIfNull(installedVersion);
        ArgumentNullException.ThrowIfNull(availableVersion);
        return NormalizeVersion(availableVersion) > NormalizeVersion(installedVersion);
    }

    public static void LaunchInstaller(string manifestPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("The downloaded update manifest could not be found.", manifestPath);
        }

        Process.Start(new ProcessStartInfo { FileName = manifestPath, UseShellExecute = true });
    }

    private static Version NormalizeVersion(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
}

public sealed record UpdateCheckResult(Version InstalledVersion, Version AvailableVersion, bool IsUpdateAvailable, string? InstallerManifestPath);
