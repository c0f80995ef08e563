/*
 * Immutable result of crawling one page: its URL, status, HTML, discovered links and assets, plus
 * optional capture data such as HAR, screenshots, HTTP exchanges and browser state.
 */
using System.Collections.Generic;
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed record CrawledPage(
    Uri Url,
    int StatusCode,
    string Html,
    IReadOnlyList<Uri> Links,
    IReadOnlyList<AssetReference> Assets,
    FileInfo HarFile = null,
    IReadOnlyList<PageScreenshot> Screenshots = null,
    IReadOnlyList<CapturedHttpExchange> HttpExchanges = null,
    BrowserStateInventory BrowserState = null,
    IReadOnlyList<Uri> AliasUrls = null);
