namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Controls optional replay bootstrap injection for rewritten HTML output.
/// </summary>
public sealed record MirrorReplayBootstrapOptions
{
    /// <summary>
    /// Gets whether bootstrap injection is enabled. Disabled by default.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Gets the root-relative path issued requests should route through when injection is enabled.
    /// </summary>
    public string ReplayEndpointPath { get; init; } = "/__soldalix/replay/";

    /// <summary>
    /// Gets the id assigned to the injected bootstrap script element.
    /// </summary>
    public string ScriptElementId { get; init; } = "soldalix-replay-bootstrap";
}
