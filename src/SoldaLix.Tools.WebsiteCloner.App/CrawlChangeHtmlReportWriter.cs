/*
 * Renders a crawl comparison as one self-contained HTML page and saves it under the project root
 * in a changes folder named for the local date. WriteAsync picks the folder, asks BuildHtml for
 * the markup, and writes it as UTF-8. BuildHtml appends the sections in a fixed order: styles, run
 * metadata, summary counts, stage decisions, added pages, removed pages, then changed pages. Each
 * changed page gets an asset comparison and a line-by-line HTML diff; the diff uses a
 * longest-common-subsequence table, or a cheaper prefix/suffix split when that table would be too
 * large. All text taken from the report passes through Escape before it goes into the markup.
 */
using System.Globalization;
using System.Net;
using System.Text;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;

namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Writes the local sensitive HTML report for a crawl comparison.
/// </summary>
internal sealed class CrawlChangeHtmlReportWriter
{
    /// <summary>
    /// The file name inside each dated folder is fixed, so a second report written on the same
    /// local day replaces the first one.
    /// </summary>
    private const string ReportFileName = "changed-report.html";
    /// <summary>
    /// Time source read once per WriteAsync call; it sets both the folder date and the creation
    /// time shown in the metadata table.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="CrawlChangeHtmlReportWriter"/> class.
    /// </summary>
    /// <param name="nowFactory">Optional time source used for the dated report directory.</param>
    public CrawlChangeHtmlReportWriter(Func<DateTimeOffset>? nowFactory = null)
    {
        // When no factory is given, the current machine time is used, so the folder date follows
        // the local clock.
        _nowFactory = nowFactory ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// Writes a full HTML diff report as:
    /// changes/yyyyMMdd/changed-report.html.
    /// </summary>
    /// <param name="project">The remote project whose crawl comparison is reported.</param>
    /// <param name="report">The comparison data.</param>
    /// <param name="cancellationToken">The cancellation token for report writing.</param>
    /// <returns>The FileInfo for changed-report.html.</returns>
    public async Task<FileInfo> WriteAsync(
        SiteProject project,
        CrawlChangeReport report,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(report);

        // The value is converted to the local offset before formatting, so the folder is named for
        // the local calendar date. Just after local midnight, the new day's folder is used even
        // while UTC is still on the previous day.
        var createdLocal = _nowFactory().ToLocalTime();
        var directory = new DirectoryInfo(
            Path.Combine(project.ProjectRoot.FullName, "changes", createdLocal.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
        // The folder must exist before the file is written; DirectoryInfo.Create does nothing if
        // the folder is already there.
        directory.Create();

        var reportFile = new FileInfo(Path.Combine(directory.FullName, ReportFileName));
        var html = BuildHtml(project, report, createdLocal);
        // Encoding.UTF8 matches the charset meta tag emitted in the head. The whole document is
        // built in memory first, and File.WriteAllTextAsync creates or overwrites the file.
        await File.WriteAllTextAsync(reportFile.FullName, html, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        return reportFile;
    }

    /// <summary>
    /// Builds the complete document in one StringBuilder; the section helpers only append and never
    /// read back, so the order of the calls below is the order of the sections on the page.
    /// </summary>
    private static string BuildHtml(SiteProject project, CrawlChangeReport report, DateTimeOffset createdLocal)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<!doctype html>");
        builder.AppendLine("<html lang=\"en\">");
        builder.AppendLine("<head>");
        builder.AppendLine("<meta charset=\"utf-8\">");
        builder.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        builder.AppendLine("<title>WebsiteCloner crawl change report</title>");
        AppendStyles(builder);
        builder.AppendLine("</head>");
        builder.AppendLine("<body>");
        builder.AppendLine("<main>");
        builder.AppendLine("<h1>WebsiteCloner crawl change report</h1>");
        // Warning banner shown at the top of every report, styled by the sensitive class.
        builder.AppendLine("<p class=\"sensitive\">Local sensitive artifact. Do not publish or copy into exported sites.</p>");
        AppendMetadata(builder, project, report, createdLocal);
        AppendSummary(builder, report.Summary);
        AppendStageDecisions(builder, report.StageDecisions);
        AppendAddedPages(builder, report.AddedPages);
        AppendRemovedPages(builder, report.RemovedPages);
        AppendChangedPages(builder, report.ChangedPages);
        builder.AppendLine("</main>");
        builder.AppendLine("</body>");
        builder.AppendLine("</html>");
        return builder.ToString();
    }

    /// <summary>
    /// Styles are inlined so the single file renders without any other resources.
    /// </summary>
    private static void AppendStyles(StringBuilder builder)
    {
        builder.AppendLine("<style>");
        builder.AppendLine(":root{color-scheme:light dark;font-family:Segoe UI,Arial,sans-serif;line-height:1.45;}");
        builder.AppendLine("body{margin:0;background:#f7f7f5;color:#202124;}");
        builder.AppendLine("main{max-width:1180px;margin:0 auto;padding:24px;}");
        builder.AppendLine("h1,h2,h3{margin:24px 0 12px;line-height:1.2;}");
        builder.AppendLine("table{border-collapse:collapse;width:100%;margin:12px 0 24px;background:#fff;}");
        builder.AppendLine("th,td{border:1px solid #d8d8d2;padding:8px 10px;text-align:left;vertical-align:top;}");
        builder.AppendLine("th{background:#ecece6;font-weight:600;}");
        builder.AppendLine("details{border:1px solid #d8d8d2;background:#fff;margin:12px 0;padding:10px;}");
        builder.AppendLine("summary{cursor:pointer;font-weight:600;}");
        builder.AppendLine("pre{background:#111;color:#f4f4f4;overflow:auto;padding:12px;white-space:pre-wrap;word-break:break-word;}");
        builder.AppendLine(".sensitive{font-weight:600;color:#8a4b00;}");
        builder.AppendLine(".muted{color:#60646c;}");
        builder.AppendLine(".added{background:#e6ffed;color:#1f5f2e;}");
        builder.AppendLine(".removed{background:#ffeef0;color:#8b1a1a;}");
        builder.AppendLine(".changed{background:#fff8c5;color:#5f4b00;}");
        // The four grid columns hold the old line number, the new line number, the +/-/space
        // marker and the line text, matching the four spans AppendHtmlDiff writes for each diff
        // line.
        builder.AppendLine(".diff{display:grid;grid-template-columns:72px 72px 32px minmax(0,1fr);font-family:Consolas,monospace;font-size:13px;}");
        builder.AppendLine(".diff span{padding:1px 6px;border-bottom:1px solid rgba(255,255,255,.08);}");
        builder.AppendLine(".diff .text{white-space:pre-wrap;word-break:break-word;}");
        builder.AppendLine(".diff .same{color:#d8d8d8;}");
        builder.AppendLine(".diff .add{background:#173b24;color:#d6f7de;}");
        builder.AppendLine(".diff .del{background:#4a1e23;color:#ffd7dc;}");
        builder.AppendLine("</style>");
    }

    /// <summary>
    /// Two-column table of run details; a missing old manifest or a missing scan time is shown as
    /// "(none)" instead of an empty cell.
    /// </summary>
    private static void AppendMetadata(
        StringBuilder builder,
        SiteProject project,
        CrawlChangeReport report,
        DateTimeOffset createdLocal)
    {
        builder.AppendLine("<h2>Run metadata</h2>");
        builder.AppendLine("<table>");
        AppendRow(builder, "Project", project.Name);
        AppendRow(builder, "Base URL", report.BaseUrl.AbsoluteUri);
        AppendRow(builder, "Report created local", createdLocal.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
        AppendRow(builder, "Old scan time UTC", FormatDateTime(report.OldScannedAtUtc));
        AppendRow(builder, "New scan time UTC", FormatDateTime(report.NewScannedAtUtc));
        AppendRow(builder, "Old manifest", report.OldManifestFile?.FullName ?? "(none)");
        AppendRow(builder, "New manifest", report.NewManifestFile.FullName);
        // Shows the parent changes folder, not the dated subfolder that WriteAsync writes into.
        AppendRow(builder, "Report root", Path.Combine(project.ProjectRoot.FullName, "changes"));
        builder.AppendLine("</table>");
    }

    /// <summary>
    /// Prints the counts exactly as the summary object carries them; nothing here recounts the page
    /// lists rendered further down.
    /// </summary>
    private static void AppendSummary(StringBuilder builder, CrawlChangeSummary summary)
    {
        builder.AppendLine("<h2>Summary</h2>");
        builder.AppendLine("<table>");
        AppendRow(builder, "Material changes", summary.HasMaterialChanges ? "yes" : "no");
        AppendRow(builder, "Old page count", summary.OldPageCount.ToString(CultureInfo.InvariantCulture));
        AppendRow(builder, "New page count", summary.NewPageCount.ToString(CultureInfo.InvariantCulture));
        AppendRow(builder, "Added pages", summary.AddedPageCount.ToString(CultureInfo.InvariantCulture));
        AppendRow(builder, "Removed pages", summary.RemovedPageCount.ToString(CultureInfo.InvariantCulture));
        AppendRow(builder, "Changed pages", summary.ChangedPageCount.ToString(CultureInfo.InvariantCulture));
        AppendRow(builder, "HTML changed pages", summary.HtmlChangedPageCount.ToString(CultureInfo.InvariantCulture));
        AppendRow(builder, "Status changed pages", summary.StatusChangedPageCount.ToString(CultureInfo.InvariantCulture));
        AppendRow(builder, "Asset changed pages", summary.AssetChangedPageCount.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine("</table>");
    }

    /// <summary>
    /// An empty list yields one placeholder row spanning all three columns, so the table is never
    /// left without a body row. A null reason becomes an empty cell.
    /// </summary>
    private static void AppendStageDecisions(StringBuilder builder, IReadOnlyList<CrawlChangeStageDecision> stageDecisions)
    {
        builder.AppendLine("<h2>Stage decisions</h2>");
        builder.AppendLine("<table>");
        builder.AppendLine("<thead><tr><th>Stage</th><th>Decision</th><th>Reason</th></tr></thead>");
        builder.AppendLine("<tbody>");
        if (stageDecisions.Count == 0)
        {
            builder.AppendLine("<tr><td colspan=\"3\" class=\"muted\">Pending downstream stage decisions.</td></tr>");
        }
        else
        {
            foreach (var decision in stageDecisions)
            {
                builder.Append("<tr><td>");
                builder.Append(Escape(decision.Stage));
                builder.Append("</td><td>");
                builder.Append(Escape(decision.Decision));
                builder.Append("</td><td>");
                builder.Append(Escape(decision.Reason ?? string.Empty));
                builder.AppendLine("</td></tr>");
            }
        }

        builder.AppendLine("</tbody>");
        builder.AppendLine("</table>");
    }

    private static void AppendAddedPages(StringBuilder builder, IReadOnlyList<CrawlChangePageSnapshot> addedPages)
    {
        builder.AppendLine("<h2>Added pages</h2>");
        if (addedPages.Count == 0)
        {
            builder.AppendLine("<p class=\"muted\">No added pages.</p>");
            return;
        }

        // Pages are ordered by absolute URI ignoring case; OrderBy is stable, so URLs that differ
        // only in case keep their input order.
        foreach (var page in addedPages.OrderBy(page => page.Url.AbsoluteUri, StringComparer.OrdinalIgnoreCase))
        {
            // Each added page is collapsed by default and shows the new snapshot's full rendered
            // HTML.
            AppendPageSnapshot(builder, page, "Full new HTML", "added");
        }
    }

    private static void AppendRemovedPages(StringBuilder builder, IReadOnlyList<CrawlChangePageSnapshot> removedPages)
    {
        builder.AppendLine("<h2>Removed pages</h2>");
        if (removedPages.Count == 0)
        {
            builder.AppendLine("<p class=\"muted\">No removed pages.</p>");
            return;
        }

        foreach (var page in removedPages.OrderBy(page => page.Url.AbsoluteUri, StringComparer.OrdinalIgnoreCase))
        {
            // Removed pages reuse the snapshot layout, showing the old HTML under the removed
            // styling.
            AppendPageSnapshot(builder, page, "Full old HTML", "removed");
        }
    }

    /// <summary>
    /// Changed pages are rendered expanded, unlike added and removed snapshots. Each one shows a
    /// field comparison table, then asset changes, then the HTML diff, in that order.
    /// </summary>
    private static void AppendChangedPages(StringBuilder builder, IReadOnlyList<CrawlChangedPage> changedPages)
    {
        builder.AppendLine("<h2>Changed pages</h2>");
        if (changedPages.Count == 0)
        {
            builder.AppendLine("<p class=\"muted\">No changed pages.</p>");
            return;
        }

        foreach (var page in changedPages.OrderBy(page => page.Url.AbsoluteUri, StringComparer.OrdinalIgnoreCase))
        {
            builder.Append("<details open><summary>");
            builder.Append(Escape(page.Url.AbsoluteUri));
            builder.AppendLine("</summary>");

            AppendChangedPageMetadata(builder, page);
            AppendAssetChanges(builder, page.OldPage.Assets, page.NewPage.Assets);
            AppendHtmlDiff(builder, page.OldPage.RenderedHtml, page.NewPage.RenderedHtml);

            builder.AppendLine("</details>");
        }
    }

    /// <summary>
    /// The className goes into the summary's class attribute as given, so callers pass one of the
    /// class names defined in AppendStyles ("added" or "removed"). The heading and the whole
    /// rendered HTML are escaped and shown as text inside pre, not rendered as markup.
    /// </summary>
    private static void AppendPageSnapshot(StringBuilder builder, CrawlChangePageSnapshot page, string heading, string className)
    {
        builder.Append("<details><summary class=\"");
        builder.Append(className);
        builder.Append("\">");
        builder.Append(Escape(page.Url.AbsoluteUri));
        builder.AppendLine("</summary>");

        AppendSnapshotMetadata(builder, page);
        builder.Append("<h3>");
        builder.Append(Escape(heading));
        builder.AppendLine("</h3>");
        builder.Append("<pre>");
        builder.Append(Escape(page.RenderedHtml));
        builder.AppendLine("</pre>");
        builder.AppendLine("</details>");
    }

    /// <summary>
    /// Old/new table for one changed page. A row gets the changed highlight whenever its values
    /// differ.
    /// </summary>
    private static void AppendChangedPageMetadata(StringBuilder builder, CrawlChangedPage page)
    {
        builder.AppendLine("<table>");
        builder.AppendLine("<thead><tr><th>Field</th><th>Old</th><th>New</th></tr></thead>");
        builder.AppendLine("<tbody>");
        AppendComparisonRow(
            builder,
            "Status",
            page.OldPage.StatusCode.ToString(CultureInfo.InvariantCulture),
            page.NewPage.StatusCode.ToString(CultureInfo.InvariantCulture),
            page.OldPage.StatusCode == page.NewPage.StatusCode);
        // Null rendered paths become empty strings, so null on one side and empty on the other
        // counts as unchanged.
        AppendComparisonRow(builder, "Rendered path", page.OldPage.RenderedPath ?? string.Empty, page.NewPage.RenderedPath ?? string.Empty);
        // The highlight comes from SameAssetSet rather than from comparing counts, so 3 assets
        // before and 3 after are still highlighted if the sets differ.
        AppendComparisonRow(
            builder,
            "Asset count",
            page.OldPage.Assets.Count.ToString(CultureInfo.InvariantCulture),
            page.NewPage.Assets.Count.ToString(CultureInfo.InvariantCulture),
            CrawlChangeAsset.SameAssetSet(page.OldPage.Assets, page.NewPage.Assets));
        builder.AppendLine("</tbody>");
        builder.AppendLine("</table>");
    }

    /// <summary>
    /// Four-row key/value table for a single added or removed snapshot.
    /// </summary>
    private static void AppendSnapshotMetadata(StringBuilder builder, CrawlChangePageSnapshot page)
    {
        builder.AppendLine("<table>");
        AppendRow(builder, "URL", page.Url.AbsoluteUri);
        AppendRow(builder, "Status", page.StatusCode.ToString(CultureInfo.InvariantCulture));
        AppendRow(builder, "Rendered path", page.RenderedPath ?? string.Empty);
        AppendRow(builder, "Asset count", page.Assets.Count.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine("</table>");
    }

    /// <summary>
    /// Compares two asset lists by URL, ignoring case. Removed means only in old, added means only
    /// in new, and changed means in both with differing StableValue (also compared ignoring case).
    /// Example: old {a.css, b.js} and new {A.CSS, c.png} gives removed b.js, added c.png, and a.css
    /// checked for change.
    /// </summary>
    private static void AppendAssetChanges(
        StringBuilder builder,
        IReadOnlyList<CrawlChangeAsset> oldAssets,
        IReadOnlyList<CrawlChangeAsset> newAssets)
    {
        var oldByUrl = ToAssetMap(oldAssets);
        var newByUrl = ToAssetMap(newAssets);

        var removed = oldByUrl.Keys
            .Except(newByUrl.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var added = newByUrl.Keys
            .Except(oldByUrl.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Intersect yields the old side's spelling of each key; the new-side lookup still succeeds
        // because both maps use a case-insensitive comparer.
        var changed = oldByUrl.Keys
            .Intersect(newByUrl.Keys, StringComparer.OrdinalIgnoreCase)
            .Where(url => !string.Equals(
                CrawlChangeAsset.StableValue(oldByUrl[url]),
                CrawlChangeAsset.StableValue(newByUrl[url]),
                StringComparison.OrdinalIgnoreCase))
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        builder.AppendLine("<h3>Asset changes</h3>");
        // When nothing differs, a short note replaces the table entirely.
        if (added.Length == 0 && removed.Length == 0 && changed.Length == 0)
        {
            builder.AppendLine("<p class=\"muted\">No asset changes.</p>");
            return;
        }

        builder.AppendLine("<table>");
        builder.AppendLine("<thead><tr><th>Change</th><th>Asset</th><th>Details</th></tr></thead>");
        builder.AppendLine("<tbody>");
        // Rows are grouped as all added, then all removed, then all changed, each group sorted by
        // URL.
        foreach (var url in added)
        {
            AppendAssetRow(builder, "added", url, FormatAsset(newByUrl[url]));
        }

        foreach (var url in removed)
        {
            AppendAssetRow(builder, "removed", url, FormatAsset(oldByUrl[url]));
        }

        foreach (var url in changed)
        {
            // A changed row shows the old details and the new details joined by an arrow.
            AppendAssetRow(builder, "changed", url, FormatAsset(oldByUrl[url]) + " -> " + FormatAsset(newByUrl[url]));
        }

        builder.AppendLine("</tbody>");
        builder.AppendLine("</table>");
    }

    /// <summary>
    /// Writes each diff line as four spans in the grid described by the diff style. A line present
    /// on only one side leaves the other number column blank. Only the line text needs escaping,
    /// since the numbers and markers are produced here.
    /// </summary>
    private static void AppendHtmlDiff(StringBuilder builder, string oldHtml, string newHtml)
    {
        builder.AppendLine("<h3>HTML diff</h3>");
        builder.AppendLine("<pre class=\"diff\">");
        foreach (var line in BuildLineDiff(oldHtml, newHtml))
        {
            var kindClass = line.Kind switch
            {
                DiffKind.Added => "add",
                DiffKind.Removed => "del",
                _ => "same",
            };

            var marker = line.Kind switch
            {
                DiffKind.Added => "+",
                DiffKind.Removed => "-",
                _ => " ",
            };

            builder.Append("<span class=\"");
            builder.Append(kindClass);
            builder.Append("\">");
            builder.Append(line.OldLineNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            builder.Append("</span><span class=\"");
            builder.Append(kindClass);
            builder.Append("\">");
            builder.Append(line.NewLineNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            builder.Append("</span><span class=\"");
            builder.Append(kindClass);
            builder.Append("\">");
            builder.Append(marker);
            builder.Append("</span><span class=\"");
            builder.Append(kindClass);
            builder.Append(" text\">");
            builder.Append(Escape(line.Text));
            builder.AppendLine("</span>");
        }

        builder.AppendLine("</pre>");
    }

    /// <summary>
    /// Splits both texts into lines and picks a diff strategy from the size of the table the LCS
    /// method would allocate.
    /// </summary>
    private static IReadOnlyList<DiffLine> BuildLineDiff(string oldText, string newText)
    {
        var oldLines = SplitLines(oldText);
        var newLines = SplitLines(newText);

        // An LCS matrix is O(n*m). For very large pages, fall back to a simple prefix/suffix diff so
        // report generation remains bounded and cannot consume excessive memory.
        if ((long)(oldLines.Count + 1) * (newLines.Count + 1) > 16_000_000)
        {
            // Example: two 4000-line pages need 4001 × 4001 = 16,008,001 cells, just over the
            // limit, so they take the prefix/suffix route. The long cast keeps the product from
            // overflowing int.
            return BuildPrefixSuffixDiff(oldLines, newLines);
        }

        return BuildLcsDiff(oldLines, newLines);
    }

    /// <summary>
    /// The table cell at [i, j] holds the length of the longest common subsequence of the old lines
    /// from i and the new lines from j. It is filled from the bottom-right corner, and the extra
    /// last row and column stay zero. The walk then emits equal lines as unchanged and otherwise
    /// steps toward the larger remaining length.
    /// </summary>
    private static IReadOnlyList<DiffLine> BuildLcsDiff(IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines)
    {
        var lengths = new int[oldLines.Count + 1, newLines.Count + 1];
        for (var oldIndex = oldLines.Count - 1; oldIndex >= 0; oldIndex--)
        {
            for (var newIndex = newLines.Count - 1; newIndex >= 0; newIndex--)
            {
                lengths[oldIndex, newIndex] = string.Equals(oldLines[oldIndex], newLines[newIndex], StringComparison.Ordinal)
                    ? lengths[oldIndex + 1, newIndex + 1] + 1
                    : Math.Max(lengths[oldIndex + 1, newIndex], lengths[oldIndex, newIndex + 1]);
            }
        }

        var lines = new List<DiffLine>();
        var i = 0;
        var j = 0;
        while (i < oldLines.Count && j < newLines.Count)
        {
            if (string.Equals(oldLines[i], newLines[j], StringComparison.Ordinal))
            {
                lines.Add(new DiffLine(DiffKind.Unchanged, oldLines[i], i + 1, j + 1));
                i++;
                j++;
            }
            else if (lengths[i + 1, j] >= lengths[i, j + 1])
            {
                // Example: old [a, b] and new [a, c]: a is unchanged; at b vs c both neighbours
                // are 0, so b is removed here, and c is added afterwards by AppendRemaining.
                lines.Add(new DiffLine(DiffKind.Removed, oldLines[i], i + 1, null));
                i++;
            }
            else
            {
                lines.Add(new DiffLine(DiffKind.Added, newLines[j], null, j + 1));
                j++;
            }
        }

        // When one side runs out, every leftover line on the other side is emitted as removed or
        // added.
        AppendRemaining(lines, oldLines, newLines, i, j);
        return lines;
    }

    /// <summary>
    /// Bounded fallback: takes the common leading lines, then the common trailing lines, and marks
    /// everything between them as removed from old and then added from new. Example: old [a, b, c,
    /// z] and new [a, x, z] gives a unchanged, b and c removed, x added, then z with numbers 4 and
    /// 3.
    /// </summary>
    private static IReadOnlyList<DiffLine> BuildPrefixSuffixDiff(IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines)
    {
        var lines = new List<DiffLine>();
        var prefix = 0;
        while (prefix < oldLines.Count && prefix < newLines.Count && string.Equals(oldLines[prefix], newLines[prefix], StringComparison.Ordinal))
        {
            lines.Add(new DiffLine(DiffKind.Unchanged, oldLines[prefix], prefix + 1, prefix + 1));
            prefix++;
        }

        var oldSuffix = oldLines.Count - 1;
        var newSuffix = newLines.Count - 1;
        var suffix = new List<DiffLine>();
        // The suffix scan stops at prefix, so no line is counted in both the prefix and the
        // suffix.
        while (oldSuffix >= prefix && newSuffix >= prefix && string.Equals(oldLines[oldSuffix], newLines[newSuffix], StringComparison.Ordinal))
        {
            suffix.Add(new DiffLine(DiffKind.Unchanged, oldLines[oldSuffix], oldSuffix + 1, newSuffix + 1));
            oldSuffix--;
            newSuffix--;
        }

        for (var index = prefix; index <= oldSuffix; index++)
        {
            lines.Add(new DiffLine(DiffKind.Removed, oldLines[index], index + 1, null));
        }

        for (var index = prefix; index <= newSuffix; index++)
        {
            lines.Add(new DiffLine(DiffKind.Added, newLines[index], null, index + 1));
        }

        // Suffix lines were collected from the end backwards; reversing them restores document
        // order.
        suffix.Reverse();
        lines.AddRange(suffix);
        return lines;
    }

    /// <summary>
    /// Emits the old lines from oldIndex as removed and then the new lines from newIndex as added,
    /// keeping their 1-based line numbers.
    /// </summary>
    private static void AppendRemaining(List<DiffLine> lines, IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines, int oldIndex, int newIndex)
    {
        for (var index = oldIndex; index < oldLines.Count; index++)
        {
            lines.Add(new DiffLine(DiffKind.Removed, oldLines[index], index + 1, null));
        }

        for (var index = newIndex; index < newLines.Count; index++)
        {
            lines.Add(new DiffLine(DiffKind.Added, newLines[index], null, index + 1));
        }
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF before splitting, so line endings alone never show up as
    /// changes. A null or empty string yields one empty line, and a trailing newline adds a final
    /// empty line.
    /// </summary>
    private static IReadOnlyList<string> SplitLines(string value)
    {
        return (value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
    }

    /// <summary>
    /// Two-column row with the label in th and the value in td; both are escaped.
    /// </summary>
    private static void AppendRow(StringBuilder builder, string name, string value)
    {
        builder.Append("<tr><th>");
        builder.Append(Escape(name));
        builder.Append("</th><td>");
        builder.Append(Escape(value));
        builder.AppendLine("</td></tr>");
    }

    /// <summary>
    /// When unchanged is given it decides the highlight; otherwise the two strings are compared
    /// ordinally. Matching rows get an empty class attribute, and differing rows get the changed
    /// style.
    /// </summary>
    private static void AppendComparisonRow(StringBuilder builder, string name, string oldValue, string newValue, bool? unchanged = null)
    {
        var sameValues = unchanged ?? string.Equals(oldValue, newValue, StringComparison.Ordinal);
        builder.Append("<tr class=\"");
        builder.Append(sameValues ? string.Empty : "changed");
        builder.Append("\"><th>");
        builder.Append(Escape(name));
        builder.Append("</th><td>");
        builder.Append(Escape(oldValue));
        builder.Append("</td><td>");
        builder.Append(Escape(newValue));
        builder.AppendLine("</td></tr>");
    }

    /// <summary>
    /// The change word is used both as the row's class, which selects the added/removed/changed
    /// colors, and as the visible label.
    /// </summary>
    private static void AppendAssetRow(StringBuilder builder, string change, string url, string details)
    {
        builder.Append("<tr class=\"");
        builder.Append(Escape(change));
        builder.Append("\"><td>");
        builder.Append(Escape(change));
        builder.Append("</td><td>");
        builder.Append(Escape(url));
        builder.Append("</td><td>");
        builder.Append(Escape(details));
        builder.AppendLine("</td></tr>");
    }

    /// <summary>
    /// Groups assets by absolute URI ignoring case and keeps the first asset of each group, so
    /// later duplicates are dropped from the comparison.
    /// </summary>
    private static Dictionary<string, CrawlChangeAsset> ToAssetMap(IReadOnlyList<CrawlChangeAsset> assets)
    {
        return assets
            .GroupBy(asset => asset.Url.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lists only the non-blank content type, hash and local path, separated by commas; an asset
    /// with all three blank gives an empty string.
    /// </summary>
    private static string FormatAsset(CrawlChangeAsset asset)
    {
        return string.Join(
            ", ",
            new[]
            {
                string.IsNullOrWhiteSpace(asset.ContentType) ? null : "content-type=" + asset.ContentType,
                string.IsNullOrWhiteSpace(asset.IntegrityHash) ? null : "hash=" + asset.IntegrityHash,
                string.IsNullOrWhiteSpace(asset.LocalPath) ? null : "local=" + asset.LocalPath,
            }.Where(value => value is not null)) ?? string.Empty;
    }

    /// <summary>
    /// Converts to UTC before formatting, whatever the stored offset; a null value prints "(none)".
    /// </summary>
    private static string FormatDateTime(DateTimeOffset? value)
    {
        return value?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) ?? "(none)";
    }

    /// <summary>
    /// HTML-encodes text so page content and URLs show as literal characters rather than being
    /// parsed as markup.
    /// </summary>
    private static string Escape(string value)
    {
        return WebUtility.HtmlEncode(value);
    }

    /// <summary>
    /// One output line of a diff. The line number is null on the side where the line does not
    /// exist: old for added lines, new for removed ones.
    /// </summary>
    private sealed record DiffLine(DiffKind Kind, string Text, int? OldLineNumber, int? NewLineNumber);

    /// <summary>
    /// Kind of a diff line; AppendHtmlDiff maps it to a CSS class and a marker, and Unchanged falls
    /// through to "same" and a blank marker.
    /// </summary>
    private enum DiffKind
    {
        Unchanged,
        Added,
        Removed,
    }
}
