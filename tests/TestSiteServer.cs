/*
 * Runs a small HTTP server on loopback that serves the TestSite folder beside the test binaries,
 * shared as the fixture of the test site collection. The constructor finds a free port, starts an
 * HttpListener there and leaves ServeAsync answering requests in the background until Dispose
 * closes the listener. Overrides are keyed by the request's absolute path and take priority over
 * files on disk.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SoldaLix.Tools.WebsiteCloner.Tests;

/// <summary>
/// Serves the files under TestSite/ on 127.0.0.1 at a free port; a test may replace a page's
/// content for a while through Override.
/// </summary>
public sealed class TestSiteServer : IDisposable
{
    /// <summary>
    /// Chosen by the extension of the mapped file path; unknown extensions fall back to
    /// application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".css"] = "text/css",
        [".js"] = "application/javascript",
        [".png"] = "image/png",
        [".pdf"] = "application/pdf",
        [".xml"] = "application/xml"
    };

    private readonly string _root = Path.Combine(AppContext.BaseDirectory, "TestSite");
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, string> _overrides = new();

    public TestSiteServer()
    {
        // Binds port 0 so the OS picks a free port, reads it, then releases it for the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        // HttpListener prefixes must end in a slash, which BaseUrl's AbsoluteUri does.
        _listener.Prefixes.Add(BaseUrl.AbsoluteUri);
        _listener.Start();
        // Started without awaiting; the loop runs until the listener is closed.
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUrl { get; }

    /// <summary>The start URL of every clone: the folder holding the site's pages.</summary>
    public Uri StartUrl => new(BaseUrl, "/site/");

    /// <summary>
    /// A null content removes the override, so later requests fall back to the file on disk.
    /// </summary>
    public void Override(string path, string? content)
    {
        if (content is null)
        {
            _overrides.TryRemove(path, out _);
        }
        else
        {
            _overrides[path] = content;
        }
    }

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw, which ends ServeAsync.
    /// </summary>
    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        // Requests are handled one at a time: each response is written before the next context is
        // awaited.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var response = context.Response;
            var path = context.Request.Url!.AbsolutePath;
            var file = Path.Combine(_root, path.TrimStart('/'));
            // A folder path such as /site/ serves that folder's index.html.
            if (path.EndsWith('/'))
            {
                file = Path.Combine(file, "index.html");
            }

            // An override wins even when no file exists; its text is sent as UTF-8.
            byte[]? body = _overrides.TryGetValue(path, out var content)
                ? System.Text.Encoding.UTF8.GetBytes(content)
                : File.Exists(file) ? await File.ReadAllBytesAsync(file) : null;
            response.StatusCode = body is null ? 404 : 200;
            // The type comes from the mapped file's extension, so an override of /sitemap.xml is
            // served as application/xml.
            response.ContentType = ContentTypes.GetValueOrDefault(Path.GetExtension(file), "application/octet-stream");
            // A 404 still gets a short plain body.
            body ??= "not found"u8.ToArray();
            await response.OutputStream.WriteAsync(body);
        }
    }
}

/// <summary>
/// Binds the collection name to the fixture, so xUnit creates one server for the whole collection
/// and disposes it at the end.
/// </summary>
[CollectionDefinition(Name)]
public sealed class TestSiteCollection : ICollectionFixture<TestSiteServer>
{
    public const string Name = "test site";
}
