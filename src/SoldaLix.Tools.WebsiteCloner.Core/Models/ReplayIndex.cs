/*
 * Records carrying clone and replay data: route rules pairing a match kind, method and pattern
 * with an exchange id, diagnostics with optional URL and metadata, a capture manifest of exchanges
 * and files, and a replay manifest joining patterns, routes, browser state and diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record ReplayRouteRule(
    string Id,
    ReplayMatchKind MatchKind,
    string Method,
    string Pattern,
    string ExchangeId);

public sealed record CloneDiagnostic(
    CloneDiagnosticLevel Level,
    string Code,
    string Message)
{
    public Uri? Url { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary with ordinal, case-sensitive keys, unless an initializer
    /// assigns another one.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}

public sealed record TrafficCaptureManifest(
    Uri BaseUrl,
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<CapturedHttpExchange> Exchanges,
    DirectoryInfo BodyRoot,
    FileInfo ManifestFile);

public sealed record ReplayManifest(
    Uri BaseUrl,
    DateTimeOffset GeneratedAtUtc,
    ReplayRuntimeKind RuntimeKind,
    IReadOnlyList<SelectedClonePattern> Patterns,
    IReadOnlyList<ReplayRouteRule> Routes,
    BrowserStateInventory BrowserState,
    IReadOnlyList<CloneDiagnostic> Diagnostics,
    FileInfo ManifestFile);
