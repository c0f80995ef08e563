namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Represents replay options.
/// </summary>
/// <param name="Replay">The value for replay.</param>
/// <param name="TrafficCapture">The value for traffic capture.</param>
/// <param name="BrowserStateCapture">The value for browser state capture. The default is <see cref="BrowserStateCapturePolicy.Full"/>.</param>
/// <param name="ExplorationDepth">The value for exploration depth. The default is <see cref="ExplorationDepth.Aggressive"/>.</param>
/// <param name="MutationPolicy">The value for mutation policy. The default is <see cref="MutationPolicy.Allow"/>.</param>
public sealed record ReplayOptions
{

    /// <summary>
    /// Gets the value for replay.
    /// </summary>
    /// <value>The current <see cref="Replay"/> value.</value>
    public ReplayPolicy Replay { get; init; }

    /// <summary>
    /// Gets the value for traffic capture.
    /// </summary>
    /// <value>The current <see cref="TrafficCapture"/> value.</value>
    public TrafficCapturePolicy TrafficCapture { get; init; }

    /// <summary>
    /// Gets the value for browser state capture.
    /// </summary>
    /// <value>The current <see cref="BrowserStateCapture"/> value. The default value is <see cref="BrowserStateCapturePolicy.Full"/>.</value>
    public BrowserStateCapturePolicy BrowserStateCapture { get; init; } = BrowserStateCapturePolicy.Full;

    /// <summary>
    /// Gets the value for exploration depth.
    /// </summary>
    /// <value>The current <see cref="ExplorationDepth"/> value. The default value is <see cref="ExplorationDepth.Aggressive"/>.</value>
    public ExplorationDepth ExplorationDepth { get; init; } = ExplorationDepth.Aggressive;

    /// <summary>
    /// Gets the value for mutation policy.
    /// </summary>
    /// <value>The current <see cref="MutationPolicy"/> value. The default value is <see cref="MutationPolicy.Allow"/>.</value>
    public MutationPolicy MutationPolicy { get; init; } = MutationPolicy.Allow;
}
