/*
 * Turns per-stage clone progress into one overall fraction from 0 to 1 for a progress bar. Each
 * stage owns a slice of that range, chosen by clone mode, and the completed-item ratio places the
 * value inside the slice. The mapper keeps the highest value returned so far, so one instance
 * serves one run.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Stages;

namespace SoldaLix.Tools.WebsiteCloner.Maui;

public sealed class CloneProgressMapper
{
    private double _lastValue;

    public double Map(CloneMode mode, CloneProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        var (start, end) = Range(mode, progress.Stage);
        // With no total, or a total of zero, the fraction is 0 and the value sits at the start of
        // the stage's slice. Example: single page, DownloadAssets, 3 of 4 done gives 0.35 + 0.45 ×
        // 0.75 = 0.6875.
        var itemFraction = progress.Total is > 0
            ? Math.Clamp((double)progress.Completed / progress.Total.Value, 0d, 1d)
            : 0d;

        var value = start + ((end - start) * itemFraction);
        if (progress.Stage == CloneStage.Complete)
        {
            value = 1d;
        }

        // The result never drops: a later report that maps lower, such as an unlisted stage mapped
        // to (0, 0), returns the previous value.
        _lastValue = Math.Max(_lastValue, Math.Clamp(value, 0d, 1d));
        return _lastValue;
    }

    private static (double Start, double End) Range(CloneMode mode, CloneStage stage)
    {
        return mode == CloneMode.SinglePage
            ? stage switch
            {
                CloneStage.DiscoverLinks => (0d, 0.05),
                CloneStage.FetchPage => (0.05, 0.35),
                CloneStage.DownloadAssets => (0.35, 0.8),
                CloneStage.RewriteHtml => (0.8, 0.98),
                CloneStage.WriteArtifacts => (0.98, 0.995),
                CloneStage.Complete => (1d, 1d),
                _ => (0d, 0d)
            }
            : stage switch
            {
                CloneStage.DiscoverLinks => (0d, 0.05),
                CloneStage.FetchPage => (0.05, 0.4),
                CloneStage.ScanResources => (0.4, 0.5),
                CloneStage.DownloadAssets => (0.5, 0.8),
                CloneStage.RewriteHtml => (0.8, 0.97),
                CloneStage.WriteArtifacts => (0.97, 0.995),
                CloneStage.Complete => (1d, 1d),
                _ => (0d, 0d)
            };
    }
}
