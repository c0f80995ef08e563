/*
 * Keeps per-URL fetch metadata in a SQLite file inside the mirror root, so a later run can read
 * the last outcome, ETag and Last-Modified for a URL. The constructor only creates the directory
 * and builds the connection. InitializeAsync must run before any other call, because it is the
 * only place the connection is opened and the table created. Every database call first waits on a
 * one-slot semaphore, so only one command runs at a time on the shared connection. Successes and
 * failures both go through one upsert keyed by absolute URI, so each URL keeps only its latest
 * outcome.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Stores fetch metadata beside the mirror output so later incremental runs can make conditional requests.
/// </summary>
public sealed class MirrorFetchStateStore : IDisposable
{
    private readonly FileInfo _databaseFile;
    private readonly SqliteConnection _connection;
    /// <summary>
    /// A single-permit gate guards the one shared connection. Every method that touches the
    /// connection takes it first and releases it in a finally block, so an exception or
    /// cancellation does not leave it held.
    /// </summary>
    private readonly SemaphoreSlim _connectionGate = new(1, 1);

    /// <summary>
    /// Initializes a new instance of the <see cref="MirrorFetchStateStore"/> class.
    /// </summary>
    /// <param name="mirrorRoot">The mirror root directory.</param>
    public MirrorFetchStateStore(DirectoryInfo mirrorRoot)
    {
        ArgumentNullException.ThrowIfNull(mirrorRoot);
        // The directory must exist before SQLite can create the database file in it. Create does
        // nothing when the directory is already there.
        mirrorRoot.Create();
        _databaseFile = new FileInfo(Path.Combine(mirrorRoot.FullName, ".mirror-state.sqlite"));
        // Pooling is turned off, so disposing the connection releases the database file instead of
        // keeping it open in the pool.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _databaseFile.FullName,
            Pooling = false,
        }.ToString());
    }

    /// <summary>
    /// Creates the backing database on first use.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _connectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // This is the only place the connection is opened, so GetAsync and the record methods
            // fail if they run before this method. A second call would try to open a connection
            // that is already open, so call it once.
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = _connection.CreateCommand();
            // IF NOT EXISTS lets repeated runs against the same file reuse the existing table. The
            // url primary key is the conflict target that UpsertAsync relies on.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS mirror_fetch_state (
                    url TEXT NOT NULL PRIMARY KEY,
                    local_path TEXT NOT NULL,
                    status_code INTEGER,
                    content_type TEXT,
                    content_hash TEXT,
                    content_length INTEGER,
                    etag TEXT,
                    last_modified TEXT,
                    fetched_at_utc TEXT NOT NULL,
                    failure_message TEXT
                );

                CREATE INDEX IF NOT EXISTS ix_mirror_fetch_state_local_path
                    ON mirror_fetch_state(local_path);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    /// <summary>
    /// Loads prior fetch metadata for a URL.
    /// </summary>
    /// <param name="url">The requested URL.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public async Task<MirrorFetchState?> GetAsync(Uri url, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(url);
        await _connectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT url, local_path, status_code, content_type, content_hash, content_length,
                       etag, last_modified, fetched_at_utc, failure_message
                  FROM mirror_fetch_state
                 WHERE url = $url;
                """;
            command.Parameters.AddWithValue("$url", url.AbsoluteUri);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // A missing row returns null, meaning no fetch has been recorded for this URL.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            // Ordinals follow the SELECT column order, and nullable columns are checked with
            // IsDBNull before reading. fetched_at_utc was written in the round-trip "O" format, so
            // RoundtripKind parsing keeps its UTC offset.
            return new MirrorFetchState(
                Url: new Uri(reader.GetString(0)),
                LocalPath: reader.GetString(1),
                StatusCode: reader.IsDBNull(2) ? null : reader.GetInt32(2),
                ContentType: reader.IsDBNull(3) ? null : reader.GetString(3),
                ContentHash: reader.IsDBNull(4) ? null : reader.GetString(4),
                ContentLength: reader.IsDBNull(5) ? null : reader.GetInt64(5),
                ETag: reader.IsDBNull(6) ? null : reader.GetString(6),
                LastModified: reader.IsDBNull(7) ? null : reader.GetString(7),
                FetchedAtUtc: DateTimeOffset.Parse(reader.GetString(8), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                FailureMessage: reader.IsDBNull(9) ? null : reader.GetString(9));
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    /// <summary>
    /// Stores a successful fetch result.
    /// </summary>
    /// <param name="url">The requested URL.</param>
    /// <param name="localPath">The local mirrored path.</param>
    /// <param name="response">The content response.</param>
    /// <param name="content">The bytes used to compute the content hash.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public Task RecordSuccessAsync(
        Uri url,
        string localPath,
        MirrorHttpResponse response,
        byte[] content,
        CancellationToken cancellationToken = default)
    {
        // Only the metadata comes from the response. The hash and length come from the separate
        // content argument, so callers decide which bytes are fingerprinted.
        return RecordSuccessAsync(url, localPath, response.ContentType, response.StatusCode, content, response.ETag, response.LastModified, cancellationToken);
    }

    /// <summary>
    /// Stores a successful fetch result.
    /// </summary>
    /// <param name="url">The requested URL.</param>
    /// <param name="localPath">The local mirrored path.</param>
    /// <param name="contentType">The content type.</param>
    /// <param name="statusCode">The status code.</param>
    /// <param name="content">The bytes used to compute the content hash.</param>
    /// <param name="etag">The optional response <c>ETag</c> header value.</param>
    /// <param name="lastModified">The optional response <c>Last-Modified</c> header value.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public async Task RecordSuccessAsync(
        Uri url,
        string localPath,
        string? contentType,
        int statusCode,
        byte[] content,
        string? etag = null,
        string? lastModified = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        ArgumentNullException.ThrowIfNull(content);

        // The hash is SHA-256 of the bytes, written as 64 lowercase hex characters. Even an empty
        // array gets a hash and a stored length of 0.
        var contentHash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        // The failure message is cleared, so MirrorFetchState.IsSuccess on this row depends only
        // on whether the status code is in the 2xx range.
        await UpsertAsync(
            url,
            localPath,
            statusCode,
            contentType,
            contentHash,
            content.Length,
            etag,
            lastModified,
            failureMessage: null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores a failed fetch result.
    /// </summary>
    /// <param name="url">The requested URL.</param>
    /// <param name="localPath">The local mirrored path.</param>
    /// <param name="statusCode">The status code, when one exists.</param>
    /// <param name="failureMessage">The failure reason.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public Task RecordFailureAsync(
        Uri url,
        string localPath,
        int? statusCode,
        string failureMessage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        // Content type, hash, length, ETag and Last-Modified are all written as NULL. A failure
        // therefore erases the validators from an earlier success, and the next request for this
        // URL has no ETag or Last-Modified to send.
        return UpsertAsync(url, localPath, statusCode, null, null, null, null, null, failureMessage, cancellationToken);
    }

    private async Task UpsertAsync(
        Uri url,
        string localPath,
        int? statusCode,
        string? contentType,
        string? contentHash,
        long? contentLength,
        string? etag,
        string? lastModified,
        string? failureMessage,
        CancellationToken cancellationToken)
    {
        await _connectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await using var command = _connection.CreateCommand();
            // On a URL conflict every column is replaced by the new values, so no field from an
            // older record survives an update.
            command.CommandText = """
                INSERT INTO mirror_fetch_state (
                    url, local_path, status_code, content_type, content_hash, content_length,
                    etag, last_modified, fetched_at_utc, failure_message
                )
                VALUES (
                    $url, $local_path, $status_code, $content_type, $content_hash, $content_length,
                    $etag, $last_modified, $fetched_at_utc, $failure_message
                )
                ON CONFLICT(url) DO UPDATE SET
                    local_path = excluded.local_path,
                    status_code = excluded.status_code,
                    content_type = excluded.content_type,
                    content_hash = excluded.content_hash,
                    content_length = excluded.content_length,
                    etag = excluded.etag,
                    last_modified = excluded.last_modified,
                    fetched_at_utc = excluded.fetched_at_utc,
                    failure_message = excluded.failure_message;
                """;
            command.Parameters.AddWithValue("$url", url.AbsoluteUri);
            command.Parameters.AddWithValue("$local_path", localPath);
            AddNullable(command, "$status_code", statusCode);
            AddNullable(command, "$content_type", contentType);
            AddNullable(command, "$content_hash", contentHash);
            AddNullable(command, "$content_length", contentLength);
            AddNullable(command, "$etag", etag);
            AddNullable(command, "$last_modified", lastModified);
            // The timestamp is taken at write time, in UTC, in the round-trip "O" format that
            // GetAsync parses back.
            command.Parameters.AddWithValue("$fetched_at_utc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            AddNullable(command, "$failure_message", failureMessage);

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    private static void AddNullable(SqliteCommand command, string name, object? value)
    {
        // A plain null would leave the parameter with no value. DBNull.Value binds a SQL NULL
        // instead, which GetAsync reads back as null.
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// The connection is disposed before the gate. Neither waits for in-flight calls, so dispose
    /// only after every pending operation has finished.
    /// </summary>
    public void Dispose()
    {
        _connection.Dispose();
        _connectionGate.Dispose();
    }
}
