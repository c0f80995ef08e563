/*
 * Code-behind for the main page. It takes a source URL and a destination folder, saves both
 * through settings objects, and runs a clone into that folder while a progress bar and a status
 * label show how it is going. The constructor restores the saved values and ties one cancellation
 * source to the page's lifetime. Unloading the page cancels that source, which stops the startup
 * update check, manual update checks and any running clone. The clipboard, folder, update and
 * about handlers report their results through the status label or alerts. A _started flag and
 * SetInputEnabled stop a second clone from starting while one is running.
 */
using SoldaLix.Tools.WebsiteCloner.App;
using SoldaLix.Tools.WebsiteCloner.Core;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;
using Microsoft.Maui.ApplicationModel;

namespace SoldaLix.Tools.WebsiteCloner.Maui;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Every async operation on the page shares this source. It is cancelled when the page unloads
    /// and is never recreated here.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly DestinationFolderSettings _destinationFolderSettings = new();
    private readonly SourceUrlSettings _sourceUrlSettings = new();
    /// <summary>
    /// Set from the moment a clone passes validation until it finishes or fails. StartCloneAsync
    /// and UpdateCloneButtonState read it to block a second run.
    /// </summary>
    private bool _started;

    public MainPage()
    {
        InitializeComponent();
        // Website mode is selected here and nothing shown restores a saved mode, so every new page
        // starts in website mode.
        SetDefaultCloneMode();
        DestinationFolderEntry.Text = _destinationFolderSettings.Load();
        UrlEntry.Text = _sourceUrlSettings.Load();
        Loaded += OnLoaded;
        Unloaded += (_, _) => _lifetimeCancellation.Cancel();
    }

    /// <summary>
    /// Checks for updates once the page has loaded and discards the result. The lifetime token lets
    /// an unload cancel the check.
    /// </summary>
    private async void OnLoaded(object? sender, EventArgs e) =>
        _ = await UpdateChecks.CheckForUpdatesAsync(this, updateDownload: null, _lifetimeCancellation.Token);

    private async void OnBrowseFolderClicked(object? sender, EventArgs e)
    {
        try
        {
            string? selectedPath = await WindowsFolderPicker
                .PickAsync(Window)
                .ConfigureAwait(true);

            // If the picker is dismissed it returns nothing, and the current folder and status
            // stay as they were.
            if (string.IsNullOrWhiteSpace(selectedPath))
                return;

            _destinationFolderSettings.Save(selectedPath);
            // The entry shows what Load returns rather than the picked text, so it displays the
            // stored form of the path.
            DestinationFolderEntry.Text = _destinationFolderSettings.Load();
            StatusLabel.Text = "Destination folder selected.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusLabel.Text = "The destination folder could not be selected.";
            await DisplayAlertAsync("Website Cloner", exception.Message, "OK")
                .ConfigureAwait(true);
        }
    }

    internal void OnExitClicked(object? sender, EventArgs e) => CloseWindow();

    internal async void OnCopyUrlClicked(object? sender, EventArgs e)
    {
        // The text is trimmed before both the empty check and the copy, so surrounding whitespace
        // never reaches the clipboard.
        string? url = UrlEntry.Text?.Trim();

        if (string.IsNullOrWhiteSpace(url))
        {
            StatusLabel.Text = "Enter a URL to copy.";
            return;
        }

        try
        {
            await Clipboard.Default.SetTextAsync(url).ConfigureAwait(true);
            StatusLabel.Text = "URL copied.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusLabel.Text = "The URL could not be copied.";
        }
    }

    internal async void OnPasteUrlClicked(object? sender, EventArgs e)
    {
        try
        {
            // The null-conditional covers a clipboard with no text, which then falls into the
            // empty-text message below.
            string? text = (await Clipboard.Default.GetTextAsync().ConfigureAwait(true))?.Trim();

            if (string.IsNullOrWhiteSpace(text))
            {
                StatusLabel.Text = "The clipboard does not contain a URL.";
                return;
            }

            // The text goes into the entry even when it does not parse as a URL. Only the status
            // message tells the user which case happened.
            UrlEntry.Text = text;
            UrlEntry.Focus();
            StatusLabel.Text = HttpUrlParser.TryParse(text, out _)
                ? "URL pasted."
                : "The pasted text is not a valid URL.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusLabel.Text = "The clipboard could not be read.";
        }
    }

    internal async void OnOpenDestinationFolderClicked(object? sender, EventArgs e)
    {
        // TryNormalize rejects blank or unusable input before any file system call is made.
        if (!DestinationFolderSettings.TryNormalize(DestinationFolderEntry.Text, out string? folderPath))
        {
            StatusLabel.Text = "Select a destination folder.";
            return;
        }

        try
        {
            // Creating the folder first lets a saved destination that does not exist yet still
            // open. If the folder already exists, CreateDirectory does nothing.
            Directory.CreateDirectory(folderPath);

            // UseShellExecute passes the folder path to the operating system shell, which opens it
            // in a file browser instead of running it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusLabel.Text = "The destination folder could not be opened.";
            await DisplayAlertAsync("Website Cloner", exception.Message, "OK").ConfigureAwait(true);
        }
    }

    internal async void OnCheckForUpdatesClicked(object? sender, EventArgs e)
    {
        StatusLabel.Text = "Checking for updates…";

        try
        {
            UpdateCheckResult result = await ManualUpdateService
                .CheckAsync(_lifetimeCancellation.Token)
                .ConfigureAwait(true);

            if (!result.IsUpdateAvailable)
            {
                StatusLabel.Text = "Website Cloner is up to date.";
                // Equal versions get the "up to date" message. Otherwise the installed build is
                // the newer one: for example, installed 2.1.0 against published 2.0.5 gives the
                // second message. ToString(3) formats each version as major.minor.build.
                string message = result.InstalledVersion.CompareTo(result.AvailableVersion) == 0
                    ? "You're up to date. Version " + result.InstalledVersion.ToString(3) + " is the latest available version."
                    : $"No newer update is available. You're running version {result.InstalledVersion.ToString(3)}; the latest published version is {result.AvailableVersion.ToString(3)}.";

                await DisplayAlertAsync("No new updates", message, "OK").ConfigureAwait(true);
                return;
            }

            StatusLabel.Text = "Website Cloner " + result.AvailableVersion.ToString(3) + " is available.";

            // The status changes again only when OfferInstallAsync returns true. Otherwise the
            // availability message stays.
            if (await UpdateChecks.OfferInstallAsync(this, result).ConfigureAwait(true))
            {
                StatusLabel.Text = "Opening the update installer…";
            }
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            // Window is closing.
        }
        catch (Exception exception)
        {
            // This catch also receives a cancellation that did not come from the page closing.
            StatusLabel.Text = "Unable to check for updates.";

            await DisplayAlertAsync(
                "Unable to check for updates",
                "Website Cloner couldn't check for updates.\n\n" + exception.Message,
                "OK")
                .ConfigureAwait(true);
        }
    }

    internal async void OnAboutClicked(object? sender, EventArgs e)
    {
        // VersionString is the version the app reports for itself at run time.
        await DisplayAlertAsync(
            "About Website Cloner",
            $"Website Cloner {AppInfo.Current.VersionString}" + "\n\n" + "Published by Northwind Apps.",
            "OK")
            .ConfigureAwait(true);
    }

    private async void OnCloneRequested(object? sender, EventArgs e)
    {
        await StartCloneAsync().ConfigureAwait(true);
    }

    private void OnUrlTextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateCloneButtonState();
    }

    private void UpdateCloneButtonState()
    {
        // The button is enabled only when no clone is running and the URL text parses.
        CloneButton.IsEnabled = !_started
            && HttpUrlParser.TryParse(UrlEntry.Text, out _);
    }

    private async Task StartCloneAsync()
    {
        // Stops a second clone request from starting while one is already running.
        if (_started)
            return;

        // The folder is checked before the URL, so when both are invalid, focus goes to the browse
        // button.
        if (!DestinationFolderSettings.TryNormalize(
            DestinationFolderEntry.Text,
            out string? destinationFolderPath))
        {
            StatusLabel.Text = "Select a destination folder.";
            BrowseFolderButton.Focus();
            return;
        }

        if (!HttpUrlParser.TryParse(UrlEntry.Text, out Uri? url))
        {
            StatusLabel.Text = "Enter a valid HTTP or HTTPS URL.";
            UrlEntry.Focus();
            return;
        }

        // Set before the first await, so any request that comes in during the run returns at the
        // guard above.
        _started = true;
        SetInputEnabled(false);

        // The mode is read from the radio buttons once and stays fixed for the whole run.
        CloneMode mode = WebsiteModeRadio.IsChecked
            ? CloneMode.HugoStaticWebsite
            : CloneMode.Page;
        // A new mapper is created for each run. Map turns each progress update into a bar value
        // for the chosen mode.
        var progressMapper = new CloneProgressMapper();

        // Progress<T> created on the UI thread posts its callbacks back to that thread, so this
        // handler can update controls directly.
        var progress = new Progress<CloneProgress>(update =>
        {
            CloneProgressBar.Progress = progressMapper.Map(mode, update);
            StatusLabel.Text = update.Message;
        });

        // Both values are saved before the run starts, so they are kept even if the clone fails or
        // the page closes partway through.
        _destinationFolderSettings.Save(destinationFolderPath);
        _sourceUrlSettings.Save(url);

        var destinationFolder = new DirectoryInfo(destinationFolderPath);

        try
        {
            await new CloneRunner().RunAsync(
                url,
                mode,
                destinationFolder,
                progress,
                _lifetimeCancellation.Token).ConfigureAwait(true);

            // The bar is set to full on success, whatever the last mapped value was.
            CloneProgressBar.Progress = 1;
            StatusLabel.Text = "Complete";
            _started = false;
            SetInputEnabled(true);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            // Window is closing.
        }
        catch (Exception exception)
        {
            // Inputs are re-enabled only on failure. After a cancellation caused by the page
            // closing they stay disabled, because the page is going away.
            _started = false;
            SetInputEnabled(true);
            StatusLabel.Text = exception.Message;

            await DisplayAlertAsync("Website Cloner", exception.Message, "OK")
                .ConfigureAwait(true);
        }
    }

    private void SetInputEnabled(bool enabled)
    {
        DestinationFolderEntry.IsEnabled = enabled;
        BrowseFolderButton.IsEnabled = enabled;
        UrlEntry.IsEnabled = enabled;
        PageModeRadio.IsEnabled = enabled;
        WebsiteModeRadio.IsEnabled = enabled;
        // When inputs are re-enabled, the Clone button's state is recalculated, so it returns only
        // if the URL still parses. When they are disabled, the button is turned off regardless.
        if (enabled)
            UpdateCloneButtonState();
        else
            CloneButton.IsEnabled = false;
    }

    private void SetDefaultCloneMode()
    {
        PageModeRadio.IsChecked = false;
        WebsiteModeRadio.IsChecked = true;
    }

    private void CloseWindow()
    {
        // Both checks are needed because the page may not be attached to a window or an
        // application.
        if (Window is not null && Application.Current is not null)
            Application.Current.CloseWindow(Window);
    }
}
