namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Represents download options.
/// </summary>
/// <param name="MaxConcurrentDownloads">The maximum concurrent downloads. The default is <c>8</c>.</param>
/// <param name="MaxRequestsPerSecond">The maximum requests per second. The default is <c>6</c>.</param>
/// <param name="FollowLinks">A value indicating whether follow links. The default is <see langword="true"/>.</param>
/// <param name="AllowFileUrls">A value indicating whether allow file urls. The default is <see langword="false"/>.</param>
/// <param name="DisableHydration">A value indicating whether disable hydration. The default is <see langword="true"/>.</param>
/// <param name="HttpTimeout">The value for HTTP timeout. The default is <c>60</c> seconds.</param>
/// <param name="BlockedSources">The blocked sources. The default is an empty read-only list.</param>
/// <param name="BlockedScriptTokens">The blocked script tokens. The default is an empty read-only list.</param>
/// <param name="ReplayBootstrapEnabled">A value indicating whether replay bootstrap enabled. The default is <see langword="false"/>.</param>
/// <param name="ReplayEndpointPath">The replay endpoint path. The default is <c>/__soldalix/replay/</c>.</param>
public sealed record DownloadOptions
{

    /// <summary>
    /// Gets value for maximum concurrent downloads.
    /// </summary>
    /// <value>The current <see cref="MaxConcurrentDownloads"/> value. The default value is <c>8</c>.</value>
    public int MaxConcurrentDownloads { get; init; } = 8;

    /// <summary>
    /// Gets value for maximum requests per second.
    /// </summary>
    /// <value>The current <see cref="MaxRequestsPerSecond"/> value. The default value is <c>6</c>.</value>
    public double? MaxRequestsPerSecond { get; init; } = 6;

    /// <summary>
    /// Gets a value indicating whether follow links is enabled.
    /// </summary>
    /// <value>The current <see cref="FollowLinks"/> value. The default value is <see langword="true"/>.</value>
    public bool FollowLinks { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether allow file URLs is enabled.
    /// </summary>
    /// <value>The current <see cref="AllowFileUrls"/> value. The default value is <see langword="false"/>.</value>
    public bool AllowFileUrls { get; init; }

    /// <summary>
    /// Gets a value indicating whether disable hydration is enabled.
    /// </summary>
    /// <value>The current <see cref="DisableHydration"/> value. The default value is <see langword="true"/>.</value>
    public bool DisableHydration { get; init; } = true;

    /// <summary>
    /// Gets the HTTP timeout.
    /// </summary>
    /// <value>The current <see cref="HttpTimeout"/> value. The default value is <see cref="TimeSpan.FromSeconds(double)">TimeSpan.FromSeconds(60)</see>.</value>
    public TimeSpan HttpTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Gets the blocked sources.
    /// </summary>
    /// <value>The current <see cref="BlockedSources"/> value. The default value is an empty read-only list.</value>
    public IReadOnlyList<string> BlockedSources { get; init; } = [];

    /// <summary>
    /// Gets the blocked script tokens.
    /// </summary>
    /// <value>The current <see cref="BlockedScriptTokens"/> value. The default value is an empty read-only list.</value>
    public IReadOnlyList<string> BlockedScriptTokens { get; init; } = [];

    /// <summary>
    /// Gets a value indicating whether replay bootstrap is enabled.
    /// </summary>
    /// <value>The current <see cref="ReplayBootstrapEnabled"/> value. The default value is <see langword="false"/>.</value>
    public bool ReplayBootstrapEnabled { get; init; }

    /// <summary>
    /// Gets the replay endpoint path.
    /// </summary>
    /// <value>The current <see cref="ReplayEndpointPath"/> value. The default value is <c>"/__soldalix/replay/"</c>.</value>
    public string ReplayEndpointPath { get; init; } = "/__soldalix/replay/";
}
