/*
 * Builds and writes Hugo page front matter. Build turns page metadata into four string fields.
 * Serialize picks TOML, YAML or JSON output from a format name and falls back to TOML when none is
 * given. Values stay strings until serialization; only the draft field is written as a boolean,
 * and the YAML and JSON writers do so only when its value parses as one. EscapeToml is also used
 * by HugoSiteFilePlanner to quote values in the site config.
 */
using System.Globalization;
using System.Text.Json;

namespace SoldaLix.Tools.WebsiteCloner.Exporting;

public static class HugoFrontMatter
{
    public static IReadOnlyDictionary<string, string> Build(
        string title,
        DateTime lastModifiedUtc,
        bool draft,
        string source)
    {
        // Blank titles become "Untitled". The date gets UTC kind without conversion, so a
        // local-kind value keeps its clock time, and it is formatted with a literal Z; hour 14,
        // minute 5, second 9 give a string ending "T14:05:09Z".
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = string.IsNullOrWhiteSpace(title)
                ? "Untitled"
                : title.Trim(),
            ["date"] = new DateTimeOffset(
                DateTime.SpecifyKind(lastModifiedUtc, DateTimeKind.Utc))
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["draft"] = draft ? "true" : "false",
            ["source"] = source
        };
    }

    public static string Serialize(
        IReadOnlyDictionary<string, string> fields,
        string format)
    {
        // A null or blank format means "toml" and " YAML " becomes "yaml"; any other name reaches
        // the throwing arm.
        var normalizedFormat = NormalizeFormat(format);

        return normalizedFormat switch
        {
            "toml" => SerializeToml(fields),
            "yaml" => SerializeYaml(fields),
            "json" => SerializeJson(fields),
            _ => throw new NotSupportedException(
                $"Unsupported Hugo front matter format '{normalizedFormat}'. Expected toml, yaml, or json.")
        };
    }

    public static string SerializeToml(IReadOnlyDictionary<string, string> fields)
    {
        var lines = new List<string>
        {
            "+++",
        };

        foreach (var field in fields)
        {
            // The draft key is written bare and lowercased whatever its value; every other field
            // is quoted and escaped.
            if (string.Equals(field.Key, "draft", StringComparison.OrdinalIgnoreCase))
            {
                lines.Add($"{field.Key} = {field.Value.ToLowerInvariant()}");
                continue;
            }

            lines.Add(
                $"{field.Key} = \"{EscapeToml(field.Value)}\"");
        }

        lines.Add("+++");

        // Lines are joined with the platform newline, so the block uses CRLF on Windows and LF
        // elsewhere.
        return string.Join(Environment.NewLine, lines);
    }

    public static string SerializeYaml(IReadOnlyDictionary<string, string> fields)
    {
        var lines = new List<string>
        {
            "---",
        };

        foreach (var field in fields)
        {
            // A draft value that does not parse as a boolean falls through and is quoted like any
            // other string.
            if (IsBooleanField(field))
            {
                lines.Add($"{field.Key}: {field.Value.ToLowerInvariant()}");
                continue;
            }

            lines.Add(
                $"{field.Key}: \"{EscapeYaml(field.Value)}\"");
        }

        lines.Add("---");

        return string.Join(Environment.NewLine, lines);
    }

    public static string SerializeJson(IReadOnlyDictionary<string, string> fields)
    {
        var jsonObject = new Dictionary<string, object?>(StringComparer.Ordinal);

        foreach (var field in fields)
        {
            // bool.Parse cannot throw here because IsBooleanField already checked TryParse; "True"
            // becomes JSON true.
            jsonObject[field.Key] = IsBooleanField(field)
                ? bool.Parse(field.Value)
                : field.Value;
        }

        return JsonSerializer.Serialize(jsonObject, JsonOptions);
    }

    public static string EscapeToml(string value)
    {
        // Backslashes are doubled before quotes are escaped, because in the other order the
        // backslash added for each quote would be doubled again; a"b\ becomes a\"b\\.
        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    private static string EscapeYaml(string value)
    {
        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    private static string NormalizeFormat(string format)
    {
        return string.IsNullOrWhiteSpace(format)
            ? "toml"
            : format.Trim().ToLowerInvariant();
    }

    private static bool IsBooleanField(KeyValuePair<string, string> field)
    {
        return string.Equals(field.Key, "draft", StringComparison.OrdinalIgnoreCase)
            && bool.TryParse(field.Value, out _);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
