/*
 * Immutable crawl settings, set through an object initializer or copied with a with-expression.
 * Unset values mean breadth-first mode, a 60-second navigation timeout, the "networkidle" load
 * state and no page delay, with session reuse, simulated browsing and network asset capture all
 * on.
 */
using System;
using System.IO;

namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record CrawlerOptions
{
	public int? MaxPages { get; init; }

	public CrawlMode CrawlMode { get; init; } = CrawlMode.Bfs;

	/// <summary>
	/// FileSystemInfo accepts either a file or a directory.
	/// </summary>
	public FileSystemInfo? CookiesPath { get; init; }

	public Uri? AuthorizedUrl { get; init; }

	public Uri? CheckpointUrl { get; init; }

	public bool StopAfterCheckpoint { get; init; }

	public int CheckpointMaxPages { get; init; } = 25;

	public bool AllowInsecureTls { get; init; }

	public bool AllowFileUrls { get; init; }

	public TimeSpan NavigationTimeout { get; init; } = TimeSpan.FromSeconds(60);

	public string PlaywrightLoadState { get; init; } = "networkidle";

	public TimeSpan PlaywrightPageDelay { get; init; } = TimeSpan.Zero;

	public bool ReuseBrowserSession { get; init; } = true;

	public bool SimulateUserBrowsing { get; init; } = true;

	public bool CaptureNetworkAssets { get; init; } = true;
}
