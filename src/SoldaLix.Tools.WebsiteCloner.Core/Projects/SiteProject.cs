namespace SoldaLix.Tools.WebsiteCloner.Core.Projects;

/// <summary>
/// Describes all durable locations belonging to one crawled website project.
/// </summary>
/// <param name="Name">The normalized, filesystem-safe project name.</param>
/// <param name="WorkRoot">The root directory containing every project.</param>
/// <param name="ProjectRoot">The directory holding this project's artifacts.</param>
/// <param name="CloneRoot">The directory containing raw browser captures.</param>
/// <param name="CloneOutRoot">The raw browser export directory.</param>
/// <param name="HarRoot">The raw network capture directory.</param>
/// <param name="LogRoot">The crawler and browser log directory.</param>
/// <param name="PerfRoot">The browser metric directory.</param>
/// <param name="MirrorRoot">The normalized mirror directory.</param>
/// <param name="ExportRoot">The structured export directory.</param>
/// <param name="HugoExportRoot">The generated Hugo export directory.</param>
public sealed record SiteProject(
    string           Name,
    DirectoryInfo    WorkRoot,
    DirectoryInfo    ProjectRoot,
    DirectoryInfo    CloneRoot,
    DirectoryInfo    CloneOutRoot,
    DirectoryInfo    HarRoot,
    DirectoryInfo    LogRoot,
    DirectoryInfo    PerfRoot,
    DirectoryInfo    MirrorRoot,
    DirectoryInfo    ExportRoot,
    DirectoryInfo    HugoExportRoot )
{
    public static DirectoryInfo GetDefaultWorkRoot() => ResolveDefaultWorkRoot(Directory.GetCurrentDirectory());

    /// <summary>
    /// The folder is normalised to an absolute path, so later Path.Combine calls do not depend on
    /// the current directory changing.
    /// </summary>
    internal static DirectoryInfo ResolveDefaultWorkRoot(string currentDirectory) =>
        new(Path.GetFullPath(currentDirectory));

    /// <summary>
    /// Gets the root directory that holds crawled-site projects beneath a work root.
    /// </summary>
    public static DirectoryInfo GetProjectsRoot(DirectoryInfo workRoot)
    {
        ArgumentNullException.ThrowIfNull(workRoot);

        return new(Path.Combine(workRoot.FullName, "projects"));
    }

    /// <summary>
    /// Gets the default target file containing one crawl URL per line.
    /// </summary>
    public static FileInfo GetSiteListFile(DirectoryInfo workRoot) =>
        new(Path.Combine(GetProjectsRoot(workRoot).FullName, "sites.txt"));

    public static SiteProject FromUrl(Uri startUrl, DirectoryInfo workRoot)
    {
        ArgumentNullException.ThrowIfNull(startUrl);
        ArgumentNullException.ThrowIfNull(workRoot);

        var name         = SlugFromUrl(startUrl);
        // All project folders sit side by side under the projects folder of the work root, named
        // by the slug, so start URLs with the same host and port share one project.
        var projectRoot  = new DirectoryInfo(Path.Combine(GetProjectsRoot(workRoot).FullName, name));
        var cloneRoot    = new DirectoryInfo(Path.Combine(projectRoot.FullName, "clone"));
        var cloneOutRoot = new DirectoryInfo(Path.Combine(cloneRoot.FullName, "out"));
        var exportRoot   = new DirectoryInfo(Path.Combine(projectRoot.FullName, "export"));

        return new(
            name,
            workRoot,
            projectRoot,
            cloneRoot,
            cloneOutRoot,
            new(Path.Combine(cloneRoot.FullName, "har")),
            new(Path.Combine(cloneRoot.FullName, "logs")),
            new(Path.Combine(cloneRoot.FullName, "perf")),
            new(Path.Combine(projectRoot.FullName, "mirror")),
            exportRoot,
            new(Path.Combine(exportRoot.FullName, "hugo")));
    }

    public static string SlugFromUrl( Uri url )
    {
        ArgumentNullException.ThrowIfNull(url);

        // IdnHost gives the punycode form of an internationalized host, and an empty host, as with
        // some file URIs, falls back to "site".
        var host = string.IsNullOrWhiteSpace(url.IdnHost) ? "site" : SanitizeHost(url.IdnHost);
        // A non-default port becomes part of the name, so "example.com:8080" gives
        // "example.com-8080", while port 443 over https gives just "example.com".
        var name = url.IsDefaultPort ? host : $"{host}-{url.Port}";

        return LimitSlug(name);
    }

    private static string SanitizeHost( string host )
    {
        var buffer = new char[host.Length];

        var count      = 0;
        var lastSeparator = false;
        // ToLowerInvariant lets hosts that differ only in case map to the same project folder,
        // whatever the machine's culture.
        var normalized = host.ToLowerInvariant();

        foreach (var character in normalized)
        {
            var accepted = char.IsLetterOrDigit(character) || character is '-' or '.' or '_';

            if (accepted)
            {
                buffer[count++] = character;
                lastSeparator = false;
                continue;
            }

            // A run of rejected characters turns into one hyphen, so "a@@b" becomes "a-b". The
            // buffer can never overflow, because each input character adds at most one output
            // character.
            if (lastSeparator)
                continue;

            buffer[count++] = '-';
            lastSeparator = true;
        }

        // Leading or trailing dots and hyphens are trimmed, so a host such as "-a." becomes "a",
        // and a name left empty after trimming falls back to "site".
        var name = new string(buffer, 0, count).Trim(' ', '.', '-');

        return string.IsNullOrWhiteSpace(name) ? "site" : name;
    }

    /// <summary>
    /// Limits generated directory names without sacrificing uniqueness.
    /// </summary>
    private static string LimitSlug(string slug)
    {
        const int maximumLength = 120;

        if (slug.Length <= maximumLength)
            return slug;

        // Keeps twelve hex characters of the SHA-256 of the full slug, so two long names that
        // share their first 107 characters still end in different suffixes.
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(slug))).ToLowerInvariant()[..12];

        // Cuts the slug to 120 minus 12 minus 1 characters, which is 107, then adds a hyphen and
        // the digest, so the result is exactly 120 characters long.
        return $"{slug[..(maximumLength - digest.Length - 1)]}-{digest}";
    }
}
