/*
 * Saves pipeline stage manifests as indented JSON files and loads them back. Each write creates
 * the target file's parent directory, then overwrites the file with the serialized object. Each
 * read deserializes the file and turns a JSON null into InvalidDataException. Every call uses the
 * one shared Options instance, which stores FileInfo and DirectoryInfo as full path strings and
 * enums as camelCase names, so a manifest written by a Write method reads back through the
 * matching Read method. The traffic-capture and replay pairs delegate to the private generic
 * helpers, while the crawl and mirror pairs repeat the same steps inline.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Core.Serialization;

/// <summary>
/// Reads and writes stage manifests using one source-generation free, diagnostics-friendly format.
/// Objects are indented because these files are meant to be inspected after a long crawl or mirror operation.
/// </summary>
public static class ManifestJson
{
    /// <summary>
    /// Built once and shared by every call. System.Text.Json locks an options instance after its
    /// first use, so adding converters or changing settings later throws InvalidOperationException;
    /// such changes belong in CreateOptions.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static async Task WriteCrawlManifestAsync(
        CrawlManifest manifest,
        CancellationToken cancellationToken = default)
    {
        // Checked first because the next line reads manifest.ManifestFile.
        ArgumentNullException.ThrowIfNull(manifest);

        // Directory is null only for a path with no parent, such as a drive root.
        // DirectoryInfo.Create does nothing when the directory already exists, so repeated writes
        // are fine.
        if (manifest.ManifestFile.Directory is not null)
        {
            manifest.ManifestFile.Directory.Create();
        }

        // FileInfo.Create truncates an existing file, so the previous manifest at this path is
        // replaced, not appended to.
        await using var stream = manifest.ManifestFile.Create();
        // The destination comes from the manifest's own ManifestFile, so the path stored inside
        // the object decides where it is written, and that path is also serialized into the JSON.
        await JsonSerializer.SerializeAsync(
                stream,
                manifest,
                Options,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public static async Task<CrawlManifest> ReadCrawlManifestAsync(
        FileInfo manifestFile,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifestFile);

        // OpenRead throws FileNotFoundException when the file does not exist; nothing here catches
        // it.
        await using var stream = manifestFile.OpenRead();
        var manifest = await JsonSerializer.DeserializeAsync<CrawlManifest>(
                stream,
                Options,
                cancellationToken)
            .ConfigureAwait(false);

        // DeserializeAsync returns null only when the document is the literal null. For example, a
        // file holding just null throws InvalidDataException naming the full path, while a
        // zero-byte or malformed file fails earlier with JsonException.
        return manifest ?? throw new InvalidDataException(
            $"Crawl manifest is empty: {manifestFile.FullName}");
    }

    public static async Task WriteMirrorManifestAsync(
        MirrorManifest manifest,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        if (manifest.ManifestFile.Directory is not null)
        {
            manifest.ManifestFile.Directory.Create();
        }

        await using var stream = manifest.ManifestFile.Create();
        await JsonSerializer.SerializeAsync(
                stream,
                manifest,
                Options,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public static async Task<MirrorManifest> ReadMirrorManifestAsync(
        FileInfo manifestFile,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifestFile);

        await using var stream = manifestFile.OpenRead();
        var manifest = await JsonSerializer.DeserializeAsync<MirrorManifest>(
                stream,
                Options,
                cancellationToken)
            .ConfigureAwait(false);

        return manifest ?? throw new InvalidDataException(
            $"Mirror manifest is empty: {manifestFile.FullName}");
    }

    public static Task WriteTrafficCaptureManifestAsync(
        TrafficCaptureManifest manifest,
        CancellationToken cancellationToken = default)
    {
        // The destination comes from manifest.ManifestFile and is passed to the shared helper,
        // which creates the directory and overwrites the file.
        return WriteManifestAsync(manifest, manifest.ManifestFile, cancellationToken);
    }

    public static Task<TrafficCaptureManifest> ReadTrafficCaptureManifestAsync(
        FileInfo manifestFile,
        CancellationToken cancellationToken = default)
    {
        // The label is used only to build the error message when the file deserializes to null.
        return ReadManifestAsync<TrafficCaptureManifest>(
            manifestFile,
            "Traffic capture manifest",
            cancellationToken);
    }

    public static Task WriteReplayManifestAsync(
        ReplayManifest manifest,
        CancellationToken cancellationToken = default)
    {
        return WriteManifestAsync(manifest, manifest.ManifestFile, cancellationToken);
    }

    public static Task<ReplayManifest> ReadReplayManifestAsync(
        FileInfo manifestFile,
        CancellationToken cancellationToken = default)
    {
        return ReadManifestAsync<ReplayManifest>(
            manifestFile,
            "Replay manifest",
            cancellationToken);
    }

    /// <summary>
    /// Takes the file separately from the manifest because the generic type has no known
    /// ManifestFile member.
    /// </summary>
    private static async Task WriteManifestAsync<TManifest>(
        TManifest manifest,
        FileInfo manifestFile,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(manifestFile);

        if (manifestFile.Directory is not null)
        {
            manifestFile.Directory.Create();
        }

        await using var stream = manifestFile.Create();
        await JsonSerializer.SerializeAsync(
                stream,
                manifest,
                Options,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The generic form of the crawl and mirror read steps. manifestName only prefixes the
    /// InvalidDataException message, for example "Replay manifest is empty: " followed by the path.
    /// </summary>
    private static async Task<TManifest> ReadManifestAsync<TManifest>(
        FileInfo manifestFile,
        string manifestName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifestFile);

        await using var stream = manifestFile.OpenRead();
        var manifest = await JsonSerializer.DeserializeAsync<TManifest>(
                stream,
                Options,
                cancellationToken)
            .ConfigureAwait(false);

        return manifest ?? throw new InvalidDataException(
            $"{manifestName} is empty: {manifestFile.FullName}");
    }

    private static JsonSerializerOptions CreateOptions()
    {
        // Web defaults give camelCase property names, case-insensitive property matching on read
        // and numbers accepted as quoted strings. The enum converter writes camelCase names and,
        // with allowIntegerValues, still reads numeric enum values.
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
                new FileInfoJsonConverter(),
                new DirectoryInfoJsonConverter()
            }
        };
    }

    /// <summary>
    /// Stores a file as a single JSON string holding its path instead of as an object of FileInfo
    /// properties.
    /// </summary>
    private sealed class FileInfoJsonConverter : JsonConverter<FileInfo>
    {
        public override FileInfo Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            var path = reader.GetString();
            return new FileInfo(path ?? throw new JsonException("File path cannot be null."));
        }

        public override void Write(
            Utf8JsonWriter writer,
            FileInfo value,
            JsonSerializerOptions options)
        {
            // FullName is absolute, so a FileInfo built from a relative path is written as that
            // path resolved against the working directory at the moment of writing.
            writer.WriteStringValue(value.FullName);
        }
    }

    /// <summary>
    /// Same path-as-string shape as the FileInfo converter, for directories.
    /// </summary>
    private sealed class DirectoryInfoJsonConverter : JsonConverter<DirectoryInfo>
    {
        public override DirectoryInfo Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            var path = reader.GetString();
            return new DirectoryInfo(path ?? throw new JsonException("Directory path cannot be null."));
        }

        public override void Write(
            Utf8JsonWriter writer,
            DirectoryInfo value,
            JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.FullName);
        }
    }
}
