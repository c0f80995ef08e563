/*
 * Holds what was observed for one fetched page: requested and final URLs, status, headers and
 * HTML, plus init-only lists and flags.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record CloneEvidence(
    Uri BaseUrl,
    Uri FinalUrl,
    int StatusCode,
    IReadOnlyDictionary<string, string> Headers,
    string Html)
{
    /// <summary>
    /// Each list below defaults to empty, not null, so callers can enumerate it without checks.
    /// </summary>
    public IReadOnlyList<Uri> ScriptUrls { get; init; } = [];

    public IReadOnlyList<Uri> StylesheetUrls { get; init; } = [];

    public IReadOnlyList<string> DomMarkers { get; init; } = [];

    public IReadOnlyList<string> FrameworkMarkers { get; init; } = [];

    public IReadOnlyList<Uri> ApiEndpoints { get; init; } = [];

    public bool HasServiceWorker { get; init; }

    public bool UsesBrowserStorage { get; init; }
}
