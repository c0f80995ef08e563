/*
 * Finds the Chromium headless-shell payload Playwright should run and points Playwright at it
 * through the PLAYWRIGHT_BROWSERS_PATH environment variable. A directory already named by that
 * variable wins when it differs from the bundled folder and holds Chromium. Otherwise the bundled
 * ms-playwright folder beside the executable or app base is used; a packaged Windows process first
 * copies it into a per-user cache. If neither location holds Chromium, an
 * InvalidOperationException describes what was expected. Static locks serialize cache staging and
 * the per-process set of already verified directories.
 */
using System.Runtime.InteropServices;
using Microsoft.Playwright;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

/// <summary>
/// Locates browser files bundled beside the published crawler executable.
/// </summary>
internal static class PlaywrightBrowserLocator
{
    /// <summary>
    /// Return code from GetCurrentPackageFullName that IsCurrentProcessPackaged treats as meaning
    /// the process has a package identity.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    private const string BrowserPathEnvironmentVariable = "PLAYWRIGHT_BROWSERS_PATH";
    private const string BundledBrowserFolderName = "ms-playwright";
    private const string BrowserCacheMarkerFileName = ".complete";
    private const string ChromiumHeadlessShellFolderPattern = "chromium_headless_shell-*";
    /// <summary>
    /// Only an executable whose name without extension is listed here contributes its own folder as
    /// a candidate; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> SupportedExecutableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "WebsiteCloner"
    };
    /// <summary>
    /// CacheGate serializes staging between threads of this process; VerificationGate guards
    /// VerifiedBrowserPaths, which holds full paths already confirmed to contain Chromium, compared
    /// case-insensitively.
    /// </summary>
    private static readonly object CacheGate = new();
    private static readonly object VerificationGate = new();
    private static readonly HashSet<string> VerifiedBrowserPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ensures Playwright uses the browser payload owned by this WebsiteCloner
    /// process instead of downloading or borrowing a machine-wide cache.
    /// Packaged Windows builds copy that payload to local cache storage because
    /// MSIX package roots are read-only and cannot complete a runtime installer.
    /// </summary>
    public static DirectoryInfo? EnsureBundledBrowsers()
    {
        // Binds the real process path, base directory, packaging state and local application data;
        // the internal overloads take these values directly.
        return EnsureBundledBrowsers(
            Environment.ProcessPath,
            AppContext.BaseDirectory,
            IsCurrentProcessPackaged(),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    internal static DirectoryInfo? EnsureBundledBrowsers(string? executablePath, string appBaseDirectory)
    {
        return EnsureBundledBrowsers(
            executablePath,
            appBaseDirectory,
            IsCurrentProcessPackaged(),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    internal static DirectoryInfo? EnsureBundledBrowsers(
        string? executablePath,
        string appBaseDirectory,
        bool isPackaged,
        string localApplicationData)
    {
        // The bundled target is resolved even when a configured path exists, so the two can be
        // compared and the error message can name both.
        var bundledBrowsers = ResolveBundledBrowserTarget(executablePath, appBaseDirectory);
        var configuredBrowsers = ResolveConfiguredBrowserTarget();
        // A configured path equal to the bundled folder is not taken here, so a packaged process
        // still stages a copy. After a first call the variable names the chosen folder, so a
        // staged cache is later returned through this branch.
        if (configuredBrowsers is not null &&
            !SameDirectory(configuredBrowsers, bundledBrowsers) &&
            HasInstalledChromium(configuredBrowsers))
        {
            // A configured cache that holds a complete Playwright payload is used as is.
            return VerifyAndUse(configuredBrowsers);
        }

        if (HasInstalledChromium(bundledBrowsers))
        {
            var selectedBrowsers = isPackaged
                ? StagePackagedBrowsers(bundledBrowsers, localApplicationData)
                : bundledBrowsers;
            return VerifyAndUse(selectedBrowsers);
        }

        // Reached when neither location holds a non-empty Chromium executable; nothing is
        // downloaded.
        throw new InvalidOperationException(BuildMissingBrowserPayloadMessage(bundledBrowsers, configuredBrowsers));
    }

    /// <summary>
    /// Returns the first candidate that already holds Chromium, else the first candidate, so errors
    /// still name a concrete folder. The array is never empty because the app-base folder is always
    /// added.
    /// </summary>
    internal static DirectoryInfo ResolveBundledBrowserTarget(string? executablePath, string appBaseDirectory)
    {
        var candidates = EnumerateBundledBrowserCandidates(executablePath, appBaseDirectory).ToArray();
        return candidates.FirstOrDefault(HasInstalledChromium) ?? candidates[0];
    }

    /// <summary>
    /// A directory qualifies only if a chromium_headless_shell-* subfolder contains, at any depth,
    /// a non-empty file with one of these Windows or Unix executable names.
    /// </summary>
    internal static bool HasInstalledChromium(DirectoryInfo browserDirectory)
    {
        return browserDirectory.Exists &&
               HasExecutable(browserDirectory, ChromiumHeadlessShellFolderPattern, "chrome-headless-shell.exe", "headless_shell.exe", "chrome.exe", "chrome-headless-shell", "headless_shell");
    }

    private static DirectoryInfo StagePackagedBrowsers(DirectoryInfo bundledBrowsers, string localApplicationData)
    {
        // Packaged runs need this writable per-user root to stage into, so they cannot proceed
        // without it.
        if (string.IsNullOrWhiteSpace(localApplicationData))
        {
            throw new InvalidOperationException(
                "WebsiteCloner could not resolve the local application data folder required to prepare Chromium.");
        }

        // The cache folder is named by payload identity, so a different version folder or
        // executable size lands in a fresh folder instead of reusing an older copy.
        var payloadIdentity = GetPayloadIdentity(bundledBrowsers);
        var cacheBaseDirectory = new DirectoryInfo(Path.Combine(
            localApplicationData,
            "Contoso Labs",
            "WebsiteCloner",
            "BrowserCache"));
        var selectedBrowsers = new DirectoryInfo(Path.Combine(cacheBaseDirectory.FullName, payloadIdentity));

        lock (CacheGate)
        {
            // Fast path: a folder holding Chromium and a marker whose content equals the identity
            // is reused as is.
            if (IsCompleteStagedPayload(selectedBrowsers, payloadIdentity))
            {
                return selectedBrowsers;
            }

            cacheBaseDirectory.Create();
            // An incomplete or mismatched folder, such as one left by an interrupted copy, is
            // deleted before restaging.
            if (Directory.Exists(selectedBrowsers.FullName))
            {
                selectedBrowsers.Delete(recursive: true);
            }

            // Files are copied into a uniquely named hidden temp folder beside the target and
            // moved into place afterwards, so a partial copy never appears under the final name.
            var stagingDirectory = new DirectoryInfo(Path.Combine(
                cacheBaseDirectory.FullName,
                $".{payloadIdentity}.{Guid.NewGuid():N}.tmp"));
            try
            {
                CopyDirectory(bundledBrowsers, stagingDirectory);
                // The marker is written only after every file has been copied, so
                // IsCompleteStagedPayload accepts only folders whose copy finished.
                File.WriteAllText(
                    Path.Combine(stagingDirectory.FullName, BrowserCacheMarkerFileName),
                    payloadIdentity);

                if (Directory.Exists(selectedBrowsers.FullName))
                {
                    // Another process can still create the directory between the initial completeness
                    // check and the final swap, so recheck before replacing it.
                    if (IsCompleteStagedPayload(selectedBrowsers, payloadIdentity))
                    {
                        return selectedBrowsers;
                    }
                    selectedBrowsers.Delete(recursive: true);
                }

                // If another process creates the target between the recheck and this move,
                // Directory.Move throws an IOException, which the catch below wraps.
                Directory.Move(stagingDirectory.FullName, selectedBrowsers.FullName);
                // Refresh drops cached state so callers see the moved folder as existing.
                selectedBrowsers.Refresh();
                return selectedBrowsers;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException(
                    $"WebsiteCloner could not prepare its bundled Chromium browser in '{selectedBrowsers.FullName}'.",
                    exception);
            }
            finally
            {
                // After a successful move the temp folder no longer exists, so this removes it
                // only after a failure or the early return on a concurrent completion.
                if (Directory.Exists(stagingDirectory.FullName))
                {
                    stagingDirectory.Delete(recursive: true);
                }
            }
        }
    }

    /// <summary>
    /// Combines the executable's chromium_headless_shell-* ancestor name with its byte length, e.g.
    /// folder chromium_headless_shell-1234 and a 5000-byte executable give
    /// chromium_headless_shell-1234-5000.
    /// </summary>
    private static string GetPayloadIdentity(DirectoryInfo browserDirectory)
    {
        var executable = FindChromiumExecutable(browserDirectory)
                         ?? throw new InvalidOperationException(
                             $"The bundled Chromium payload at '{browserDirectory.FullName}' is incomplete.");
        var versionDirectory = executable.Directory;
        // The executable was found under a chromium_headless_shell-* folder, so walking up reaches
        // that folder before the filesystem root.
        while (versionDirectory?.Parent is not null &&
               !versionDirectory.Name.StartsWith("chromium_headless_shell-", StringComparison.OrdinalIgnoreCase))
        {
            versionDirectory = versionDirectory.Parent;
        }

        if (versionDirectory is null)
        {
            throw new InvalidOperationException(
                $"The bundled Chromium payload at '{browserDirectory.FullName}' has an unexpected layout.");
        }

        return $"{versionDirectory.Name}-{executable.Length}";
    }

    private static bool IsCompleteStagedPayload(DirectoryInfo browserDirectory, string payloadIdentity)
    {
        // Refresh discards cached existence data, since another thread or process may have created
        // or deleted the folder since this object was made.
        browserDirectory.Refresh();
        if (!HasInstalledChromium(browserDirectory))
        {
            return false;
        }

        var markerPath = Path.Combine(browserDirectory.FullName, BrowserCacheMarkerFileName);
        return File.Exists(markerPath) &&
               string.Equals(File.ReadAllText(markerPath), payloadIdentity, StringComparison.Ordinal);
    }

    /// <summary>
    /// Creates every subdirectory first and then copies files with overwrite disabled; the
    /// destination is a fresh temp folder, so no file is expected to exist there already.
    /// </summary>
    private static void CopyDirectory(DirectoryInfo source, DirectoryInfo destination)
    {
        destination.Create();

        foreach (var directory in source.EnumerateDirectories("*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination.FullName, Path.GetRelativePath(source.FullName, directory.FullName));
            Directory.CreateDirectory(target);
        }

        foreach (var file in source.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination.FullName, Path.GetRelativePath(source.FullName, file.FullName));
            File.Copy(file.FullName, target, overwrite: false);
        }
    }

    /// <summary>
    /// Verification is remembered per full path for the life of the process, while the environment
    /// variable is set on every call.
    /// </summary>
    private static DirectoryInfo VerifyAndUse(DirectoryInfo browserDirectory)
    {
        lock (VerificationGate)
        {
            if (!VerifiedBrowserPaths.Contains(browserDirectory.FullName))
            {
                // WebsiteCloner owns the payload and refuses to start without its
                // native Chromium headless-shell executable.
                if (!HasInstalledChromium(browserDirectory))
                {
                    throw new InvalidOperationException(BuildMissingBrowserPayloadMessage(browserDirectory, null));
                }

                VerifiedBrowserPaths.Add(browserDirectory.FullName);
            }
        }

        // Setting the variable is what directs Playwright to this folder; it also makes later
        // calls see this folder as the configured target.
        Environment.SetEnvironmentVariable(BrowserPathEnvironmentVariable, browserDirectory.FullName);
        return browserDirectory;
    }

    /// <summary>
    /// Prefer the folder beside the running executable and then the app
    /// base directory.
    /// </summary>
    private static IEnumerable<DirectoryInfo> EnumerateBundledBrowserCandidates(
        string? executablePath,
        string appBaseDirectory)
    {
        var candidates = new List<DirectoryInfo>();
        // The executable's folder is added only for a listed executable name, so any other host
        // process falls back to the app base directory alone.
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            var executableFile = new FileInfo(executablePath);
            if (IsBundledBrowserExecutable(executableFile.Name) && executableFile.Directory is not null)
            {
                candidates.Add(BuildBrowserDirectory(executableFile.Directory.FullName));
            }
        }

        candidates.Add(BuildBrowserDirectory(appBaseDirectory));

        // Case-insensitive duplicates are removed keeping the first, so the executable folder
        // keeps precedence when both paths are the same.
        return candidates.GroupBy(candidate => candidate.FullName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());
    }

    private static DirectoryInfo? ResolveConfiguredBrowserTarget()
    {
        var value = Environment.GetEnvironmentVariable(BrowserPathEnvironmentVariable);
        // Blank values are treated as unset.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return new DirectoryInfo(value);
    }

    private static bool HasExecutable(
        DirectoryInfo browserDirectory,
        string directoryPattern,
        params string[] executableNames)
    {
        // Only top-level folders matching the pattern are searched, but within each one the
        // executable may sit at any depth.
        foreach (var versionDirectory in browserDirectory.EnumerateDirectories(directoryPattern))
        {
            foreach (var executableName in executableNames)
            {
                if (versionDirectory.EnumerateFiles(executableName, SearchOption.AllDirectories)
                    .Any(file => file.Length > 0))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the first non-empty Chromium executable in the bundled payload.
    /// </summary>
    private static FileInfo? FindChromiumExecutable(DirectoryInfo browserDirectory)
    {
        if (!browserDirectory.Exists)
        {
            return null;
        }

        foreach (var versionDirectory in browserDirectory.EnumerateDirectories(ChromiumHeadlessShellFolderPattern))
        {
            // Names are tried in this order within each version folder, so an earlier name wins
            // when several executables exist.
            foreach (var executableName in new[] { "chrome-headless-shell.exe", "headless_shell.exe", "chrome.exe", "chrome-headless-shell", "headless_shell" })
            {
                var executable = versionDirectory.EnumerateFiles(
                        executableName,
                        SearchOption.AllDirectories)
                    .FirstOrDefault(file => file.Length > 0);
                if (executable is not null)
                {
                    return executable;
                }
            }
        }

        return null;
    }

    private static string BuildMissingBrowserPayloadMessage(
        DirectoryInfo bundledBrowsers,
        DirectoryInfo? configuredBrowsers)
    {
        var message =
            "Playwright Chromium Headless Shell is not bundled with WebsiteCloner. Expected a complete " +
            $"'{BundledBrowserFolderName}' folder at '{bundledBrowsers.FullName}'. " +
            "Release builds must be created with dist.cmd so Chromium is copied into the app folder. " +
            "WebsiteCloner will not download browsers at runtime.";

        // The suffix about the environment variable is added only when a configured folder was
        // supplied.
        if (configuredBrowsers is null)
        {
            return message;
        }

        return message +
               $" {BrowserPathEnvironmentVariable} was set to '{configuredBrowsers.FullName}', " +
               "but that folder does not contain the required Chromium payload.";
    }

    private static DirectoryInfo BuildBrowserDirectory(string baseDirectory)
    {
        // A blank base gives a relative ms-playwright path, which DirectoryInfo resolves against
        // the current working directory.
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return new DirectoryInfo(BundledBrowserFolderName);
        }

        return new DirectoryInfo(Path.Combine(baseDirectory, BundledBrowserFolderName));
    }

    private static bool IsBundledBrowserExecutable(string fileName)
    {
        // The extension is stripped so one entry matches both "WebsiteCloner.exe" and
        // "WebsiteCloner".
        var executableName = Path.GetFileNameWithoutExtension(fileName);
        return SupportedExecutableNames.Contains(executableName);
    }

    private static bool SameDirectory(DirectoryInfo left, DirectoryInfo right)
    {
        // Trailing separators are trimmed and case ignored, so C:\a\ and c:\A compare equal.
        return string.Equals(
            Path.TrimEndingDirectorySeparator(left.FullName),
            Path.TrimEndingDirectorySeparator(right.FullName),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A packaged process reports ERROR_INSUFFICIENT_BUFFER when
    /// GetCurrentPackageFullName is called with an empty buffer.
    /// </summary>
    private static bool IsCurrentProcessPackaged()
    {
        // Package identity is checked only on Windows; elsewhere the process counts as unpackaged
        // and nothing is staged.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // A zero length and no buffer ask only for the required size; any return code other than
        // the insufficient-buffer one counts as unpackaged.
        uint length = 0;
        return GetCurrentPackageFullName(ref length, null) == ErrorInsufficientBuffer;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(
        ref uint packageFullNameLength,
        char[]? packageFullName);
}
