/*
 * Unit tests for site strategy selection, clone pattern selection, evidence extraction and HTTP
 * URL parsing. They build in-memory probes and need no network. Each test checks both the detected
 * and the fallback outcome.
 */
using SoldaLix.Tools.WebsiteCloner.Core;
using SoldaLix.Tools.WebsiteCloner.Core.Models;
using SoldaLix.Tools.WebsiteCloner.Core.Strategies;

namespace SoldaLix.Tools.WebsiteCloner.Tests;

public sealed class CoreTests
{
    private static SiteProbe Probe(string html, params (string Name, string Value)[] headers) =>
        new(new Uri("https://example.com/"), new Uri("https://example.com/"), 200,
            headers.ToDictionary(header => header.Name, header => header.Value), html);

    [Fact]
    public void SiteStrategySelectorDetectsTheSiteAndFallsBackToDefault()
    {
        var selector = SiteStrategySelector.CreateDefault();

        // A wp-content link in the body is enough to pick WordPress without configuration.
        var wordPress = selector.Select(Probe("<html><link href=\"/wp-content/a.css\"></html>"));
        // The X-Powered-By header alone picks Next.js, at confidence 85.
        var nextJs = selector.Select(Probe("<html></html>", ("X-Powered-By", "Next.js")));
        // A blank server header and a plain-text body give the default strategy at confidence 0.
        var plain = selector.Select(Probe("plain text", ("server", " ")));
        // A configured name with spaces and capitals still picks wix, and WasConfigured is true.
        var configured = selector.Select(Probe("plain text"), " WIX ");

        Assert.Equal(("wordpress", "WordPress", false), (wordPress.Strategy.Id, wordPress.Strategy.Name, wordPress.WasConfigured));
        Assert.Equal(("nextjs", 85), (nextJs.Strategy.Id, nextJs.Match.Confidence));
        Assert.Equal(("default", 0), (plain.Strategy.Id, plain.Match.Confidence));
        Assert.Equal(("wix", true), (configured.Strategy.Id, configured.WasConfigured));
    }

    [Fact]
    public void ClonePatternRegistrySelectsPatternsAndResolvesTheAppKind()
    {
        var registry = ClonePatternRegistry.CreateDefault();

        // A root div, a script source and a fetch to /api/ make an API-backed application. The
        // single-page pattern is also listed, and replay is recommended.
        var api = registry.Select(Probe("<html><div id=\"root\"></div><script src=\"/app.js\"></script><script>fetch('/api/items')</script></html>"));
        // An nginx server header with a form selects server-rendered and static-site, and no
        // replay is recommended.
        var server = registry.Select(Probe("<html><body><form></form></body></html>", ("Server", "nginx")));
        // A blank server header does not count and the body is no HTML document, so only the
        // catch-all default pattern is left.
        var fallback = registry.Select(Probe("plain text", ("server", " ")));

        Assert.Equal(CloneAppKind.ApiBackedApplication, api.AppKind);
        Assert.Equal("api-backed-application", api.PrimaryPattern?.Descriptor.Id);
        Assert.Contains(api.Patterns, pattern => pattern.Descriptor.Id == "single-page-application");
        Assert.True(api.ReplayRecommended);
        Assert.Equal(CloneAppKind.ServerRendered, server.AppKind);
        // The default pattern is filtered out before comparing, so only the two detected patterns
        // are checked, in this order.
        Assert.Equal(["server-rendered", "static-site"], server.Patterns.Select(pattern => pattern.Descriptor.Id).Where(id => id != "default"));
        Assert.False(server.ReplayRecommended);
        Assert.Equal(["default"], fallback.Patterns.Select(pattern => pattern.Descriptor.Id));
        Assert.Equal(CloneAppKind.Unknown, fallback.AppKind);
        // An image is no script, so a root element beside one is no single-page application.
        var image = registry.Select(Probe("<html><div id=\"root\"></div><img src=\"/logo.png\"></html>"));
        Assert.DoesNotContain(image.Patterns, pattern => pattern.Descriptor.Id == "single-page-application");
    }

    [Fact]
    public void CloneEvidenceListsOnlyScriptSourcesAndStylesheetLinks()
    {
        // Of five tags, only the stylesheet link and the script source count. The icon link,
        // anchor and image are ignored, and relative URLs resolve against the probe's base.
        var evidence = CloneEvidenceFactory.FromProbe(Probe(
            "<link href=\"/a.css\" rel=\"stylesheet\"><link rel=\"icon\" href=\"/i.png\"><a href=\"/b\">b</a><img src=\"/c.png\"><script src=\"/d.js\"></script>"));

        Assert.Equal(["https://example.com/a.css"], evidence.StylesheetUrls.Select(url => url.AbsoluteUri));
        Assert.Equal(["https://example.com/d.js"], evidence.ScriptUrls.Select(url => url.AbsoluteUri));
    }

    [Fact]
    public void HttpUrlParserAddsHttpsAndRefusesOtherSchemesAndBareWords()
    {
        // Surrounding spaces are trimmed and https is added when no scheme is given.
        Assert.True(HttpUrlParser.TryParse(" example.com/path ", out var added));
        Assert.Equal("https://example.com/path", added!.AbsoluteUri);
        // localhost with a port and a bare IPv4 host are accepted over http.
        Assert.True(HttpUrlParser.TryParse("http://localhost:8080/", out _));
        Assert.True(HttpUrlParser.TryParse("http://127.0.0.1/", out _));
        // ftp is refused, as are a bare word with no dot and a blank string.
        Assert.False(HttpUrlParser.TryParse("ftp://example.com/", out _));
        Assert.False(HttpUrlParser.TryParse("intranet", out _));
        Assert.False(HttpUrlParser.TryParse("  ", out _));
        // Parse throws FormatException where TryParse would return false, here for a mailto URL.
        Assert.Throws<FormatException>(() => HttpUrlParser.Parse("mailto://someone"));
    }
}
