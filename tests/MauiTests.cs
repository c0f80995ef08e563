/*
 * Exercises the MAUI app's helpers without the UI: CloneRunner end to end against the shared test
 * site with its progress mapped to a bar fraction, the manual update check fed by a fake HTTP
 * handler, the start-up check wrapper that absorbs failures, and destination folder normalization.
 * FeedHandler answers every request with one fixed body, so the update tests use no network.
 */
using System.Net;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;
using SoldaLix.Tools.WebsiteCloner.Maui;

namespace SoldaLix.Tools.WebsiteCloner.Tests;

[Collection(TestSiteCollection.Name)]
public sealed class MauiTests(TestSiteServer site)
{
    private sealed class FeedHandler(string feed) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(feed) });
    }

    /// <summary>
    /// Page mode must write site.html and Hugo mode hugo.toml directly under the destination.
    /// </summary>
    [Theory]
    [InlineData(CloneMode.Page, "site.html")]
    [InlineData(CloneMode.HugoStaticWebsite, "hugo.toml")]
    public async Task CloneRunnerRunsTheModeAndItsProgressRisesToComplete(CloneMode mode, string written)
    {
        var destination = CrawlingTests.NewWorkRoot();
        var progress = new RecordingProgress();

        await new CloneRunner().RunAsync(site.StartUrl, mode, destination, progress, CancellationToken.None);

        var mapper = new CloneProgressMapper();
        // Pairs each recorded report's stage with the fraction CloneProgressMapper gives it for
        // this mode.
        var values = progress.Reports.Select(report => (report.Stage, Value: mapper.Map(mode, report))).ToArray();
        Assert.True(File.Exists(Path.Combine(destination.FullName, written)));
        // The last report must be Complete mapped to exactly 1.
        Assert.Equal((CloneStage.Complete, 1d), values[^1]);
        // The crawl moves the bar, through the spider's reports, before any download starts.
        Assert.InRange(values.Last(value => value.Stage == CloneStage.Spider).Value, 0.3, 0.4);
        // Every report before it stays within 0 to 0.995, so only Complete fills the bar.
        Assert.All(values[..^1], value => Assert.InRange(value.Value, 0, 0.995));
    }

    [Fact]
    public async Task ManualUpdateServiceSavesTheManifestOnlyForANewerVersion()
    {
        var cache = CrawlingTests.NewWorkRoot().FullName;
        using var feed = new HttpClient(new FeedHandler("<AppInstaller Version=\"1.2.0.0\" />"));
        using var noVersion = new HttpClient(new FeedHandler("<AppInstaller />"));

        var same = await ManualUpdateService.CheckAsync(feed, new Version(1, 2), cache);
        Assert.False(same.IsUpdateAvailable);
        Assert.Null(same.InstallerManifestPath);
        // Nothing is written to the cache when there is no update.
        Assert.False(File.Exists(ManualUpdateService.GetManifestPath(cache)));

        var newer = await ManualUpdateService.CheckAsync(feed, new Version(1, 1, 9), cache);
        Assert.True(newer.IsUpdateAvailable);
        Assert.Equal(new Version(1, 2, 0, 0), newer.AvailableVersion);
        Assert.Equal(ManualUpdateService.GetManifestPath(cache), newer.InstallerManifestPath);
        Assert.Contains("1.2.0.0", File.ReadAllText(newer.InstallerManifestPath!));

        // A feed without a Version attribute is rejected with InvalidDataException rather than
        // read as no update.
        await Assert.ThrowsAsync<InvalidDataException>(() => ManualUpdateService.CheckAsync(noVersion, new Version(1, 0), cache));
    }

    [Fact]
    public async Task StartUpUpdateCheckStaysQuietWhenUpToDateOrFailing()
    {
        var page = new Microsoft.Maui.Controls.ContentPage();
        var upToDate = new UpdateCheckResult(new Version(1, 2, 0, 0), new Version(1, 2, 0, 0), false, null);

        // Up to date: the check returns the very result object the delegate produced.
        var quiet = await UpdateChecks.CheckForUpdatesAsync(page, _ => Task.FromResult(upToDate), CancellationToken.None);
        // A thrown HttpRequestException is absorbed and reported as null.
        var failed = await UpdateChecks.CheckForUpdatesAsync(page, _ => throw new HttpRequestException("offline"), CancellationToken.None);

        Assert.Same(upToDate, quiet);
        Assert.Null(failed);
    }

    [Fact]
    public void DestinationFolderSettingsNormalizesToAFullPath()
    {
        // Whitespace only is rejected.
        Assert.False(DestinationFolderSettings.TryNormalize("  ", out _));
        Assert.True(DestinationFolderSettings.TryNormalize("clones", out var relative));
        // A relative name resolves against the current directory.
        Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "clones"), relative);
        var full = Path.Combine(Path.GetTempPath(), "a", "..", "b");
        // Surrounding spaces are trimmed and the a/.. segment collapses, leaving temp/b.
        Assert.True(DestinationFolderSettings.TryNormalize(" " + full + " ", out var normalized));
        Assert.Equal(Path.Combine(Path.GetTempPath(), "b"), normalized);
    }
}
