namespace SoldaLix.Tools.WebsiteCloner.Maui;

/// <summary>
/// The update check the window runs by itself once it has loaded, and the offer to install that it
/// shares with Help > Check for updates.
/// </summary>
public static class UpdateChecks
{
    /// <summary>
    /// Checks quietly: only a newer version is shown, as the offer to install. An up-to-date app or
    /// a failed check shows nothing; the result is null when the check failed.
    /// </summary>
    /// <param name="page">The page that shows the offer.</param>
    /// <param name="updateDownload">Reads the update feed; null uses <see cref="ManualUpdateService.CheckAsync(CancellationToken)"/>.</param>
    /// <param name="cancellationToken">Stops the check, for example when the page unloads.</param>
    public static async Task<UpdateCheckResult?> CheckForUpdatesAsync(
        Page page,
        Func<CancellationToken, Task<UpdateCheckResult>>? updateDownload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(page);

        UpdateCheckResult result;
        try
        {
            result = await (updateDownload ?? ManualUpdateService.CheckAsync)(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // A start-up check never interrupts the user; Help > Check for updates reports errors.
            return null;
        }

        if (result.IsUpdateAvailable && !cancellationToken.IsCancellationRequested)
        {
            await OfferInstallAsync(page, result).ConfigureAwait(true);
        }

        return result;
    }

    /// <summary>
    /// Asks whether to install the available update and opens its installer when the user agrees;
    /// true when the installer was opened. An update without an installer path opens nothing.
    /// </summary>
    public static async Task<bool> OfferInstallAsync(Page page, UpdateCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(result);

        bool installRequested = await page.DisplayAlertAsync(
            "Update available",
            $"Website Cloner {result.AvailableVersion.ToString(3)} is available. You currently have version {result.InstalledVersion.ToString(3)}.\n\nInstall the update now?",
            "Install now",
            "Not now")
            .ConfigureAwait(true);

        string? installerPath = result.InstallerManifestPath;
        if (!installRequested || installerPath is null)
        {
            return false;
        }

        ManualUpdateService.LaunchInstaller(installerPath);
        return true;
    }
}
