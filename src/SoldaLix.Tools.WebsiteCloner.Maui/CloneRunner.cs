/*
 * Starts one clone run from the UI: it creates the output folder, wraps the caller's progress sink
 * as the text output, builds the default stage services, then hands the URL to either the
 * single-page application or the whole-website application and awaits it. Text lines and stage
 * progress both reach the same IProgress sink.
 */
using SoldaLix.Tools.WebsiteCloner.App;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;
using SoldaLix.Tools.WebsiteCloner.Runtime;

namespace SoldaLix.Tools.WebsiteCloner.Maui;

public sealed class CloneRunner
{
    public async Task RunAsync(
        Uri url,
        CloneMode mode,
        DirectoryInfo outputRoot,
        IProgress<CloneProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(outputRoot);
        ArgumentNullException.ThrowIfNull(progress);

        outputRoot.Create();
        var websiteWorkRoot = GetWebsiteWorkRoot(outputRoot);
        var output = new ProgressCloneOutput(progress);
        var services = WebsiteClonerStageServices.CreateDefault(output: null, progress: progress);

        // Single-page mode writes into outputRoot itself; website mode below gets the work root
        // from GetWebsiteWorkRoot and outputRoot through delegates.
        if (mode == CloneMode.SinglePage)
        {
            await new PageCloneApplication(
                    services,
                    output,
                    getWorkRoot: null,
                    clock: null,
                    defaults: null,
                    progress: progress)
                .RunAsync(
                    new PageCloneRunRequest(url, outputRoot),
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await new WebsiteCloneApplication(
                services,
                output,
                () => websiteWorkRoot,
                () => outputRoot,
                clock: null,
                defaults: null,
                progress: progress)
            .RunAsync(
                new WebsiteCloneRunRequest(url, false, null),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public static DirectoryInfo GetWebsiteWorkRoot(DirectoryInfo outputRoot)
    {
        ArgumentNullException.ThrowIfNull(outputRoot);
        // Example: an output root of /out gives /out/artifacts/website-cloner.
        return new DirectoryInfo(Path.Combine(outputRoot.FullName, "artifacts", "website-cloner"));
    }

    private sealed class ProgressCloneOutput(IProgress<CloneProgress> progress) : IWebsiteCloneOutput
    {
        public void WriteLine(string value)
        {
            // Each text line is reported as a ScanResources item with 0 completed and no total, so
            // CloneProgressMapper places it at the start of that stage's slice, 0.4 in website
            // mode; single-page mode has no ScanResources slice, maps it to 0, and the bar keeps
            // its last value.
            progress.Report(new CloneProgress(CloneStage.ScanResources, 0, null, value));
        }
    }
}
