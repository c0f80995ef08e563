/*
 * Plans the fixed scaffolding files of the exported Hugo site and the list of HTML pages to carry
 * over. PlanSiteFiles returns path and contents pairs in memory without touching disk. These are a
 * hugo.toml built from the export options, a Windows launch script and four layout templates.
 * PlanContentPages pairs each HTML file with its portable path relative to the content source and
 * a destination under static/.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Exporting;

public sealed record HugoSiteFile(
    string RelativePath,
    string Contents);

public sealed record HugoContentPagePlan(
    string HtmlPath,
    string RelativeHtmlPath,
    string ContentPath);

public static class HugoSiteFilePlanner
{
    public static IReadOnlyList<HugoSiteFile> PlanSiteFiles(
        HugoExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The $$ raw string makes {{ }} the interpolation marker, so option values are inserted
        // here after TOML escaping; the layout literals below are not interpolated and keep Hugo's
        // {{ }} syntax verbatim.
        var hugoConfig = $$"""
baseURL = "{{HugoFrontMatter.EscapeToml(options.BaseUrl)}}"
locale = "{{HugoFrontMatter.EscapeToml(options.DefaultLanguageCode)}}"
title = "{{HugoFrontMatter.EscapeToml(options.SiteTitle)}}"
disableKinds = ["home", "section", "taxonomy", "term", "RSS", "sitemap", "robotsTXT"]
""";

        // Layout paths use Path.Combine and so carry platform separators; each file ends with a
        // newline, and the "main" block declared in baseof.html is filled by the single, list and
        // index templates.
        return new[]
        {
            new HugoSiteFile(
                "hugo.toml",
                hugoConfig + Environment.NewLine),
            new HugoSiteFile(
                "launch_website.cmd",
                "@\"%LOCALAPPDATA%\\Microsoft\\WinGet\\Links\\hugo.exe\" server --source \"%~dp0.\" --openBrowser" + Environment.NewLine),
            new HugoSiteFile(
                Path.Combine("layouts", "_default", "baseof.html"),
                """
<!doctype html>
<html lang="{{ site.Language.LanguageCode }}">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>{{ if .Title }}{{ .Title }} | {{ end }}{{ site.Title }}</title>
</head>
<body>
  <main>{{ block "main" . }}{{ end }}</main>
</body>
</html>
""" + Environment.NewLine),
            new HugoSiteFile(
                Path.Combine("layouts", "_default", "single.html"),
                """
{{ define "main" }}
<article>
  <h1>{{ .Title }}</h1>
  {{ .Content }}
</article>
{{ end }}
""" + Environment.NewLine),
            new HugoSiteFile(
                Path.Combine("layouts", "_default", "list.html"),
                """
{{ define "main" }}
<section>
  <h1>{{ .Title }}</h1>
  {{ .Content }}
  <ul>
    {{ range .Pages }}
    <li><a href="{{ .RelPermalink }}">{{ .Title }}</a></li>
    {{ end }}
  </ul>
</section>
{{ end }}
""" + Environment.NewLine),
            new HugoSiteFile(
                Path.Combine("layouts", "index.html"),
                """
{{ define "main" }}
{{ .Content }}
{{ end }}
""" + Environment.NewLine)
        };
    }

    public static IReadOnlyList<HugoContentPagePlan> PlanContentPages(
        string contentSourceRoot,
        IEnumerable<string> htmlFiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentSourceRoot);
        ArgumentNullException.ThrowIfNull(htmlFiles);

        // Ordinal sorting gives the same page order however htmlFiles happens to be enumerated.
        return htmlFiles
            .OrderBy(file => file, StringComparer.Ordinal)
            .Select(file =>
            {
                var relative = HugoPathMapper.GetPortableRelativePath(
                    contentSourceRoot,
                    file);

                // ContentPath lies under static/ and keeps the HTML name, so "blog/a.html" gives
                // "static/blog/a.html" rather than a Markdown path from ToContentPath.
                return new HugoContentPagePlan(
                    file,
                    relative,
                    "static/" + relative);
            })
            .ToArray();
    }
}
