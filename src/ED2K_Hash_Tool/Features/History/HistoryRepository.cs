/*
 * Keeps hash-history records in one SQLite table and opens a new connection for each public call,
 * disposing it when the call ends. Every call goes through OpenAsync, which on its first
 * successful run per instance creates the database folder, the history table and the created_at
 * index. Batch writes reuse one command with rebound parameters inside a single transaction, so a
 * batch is kept whole or not at all. Reads go through ReadRecordsAsync, which maps the
 * SelectColumns order back into HistoryRecordItem. Times are stored as raw Ticks with their
 * DateTimeKind dropped, and the reader restores the kind.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace ED2K_Hash_Tool.Features.History;

/// <summary>
/// 历史记录的 SQLite 存取。数据库文件所在目录和表在第一次使用时创建。
/// 时间按 Ticks 存储；路径比较忽略大小写。
/// </summary>
public sealed class HistoryRepository
{
    /// <summary>
    /// The column order here fixes the ordinal indexes that ReadRecordsAsync reads, from 0 for id
    /// to 9 for source_last_write_utc, so adding or moving a column means changing both.
    /// </summary>
    private const string SelectColumns =
        "SELECT id, file_name, file_path, ed2k_link, created_at, file_size_bytes, status_text, elapsed_ms, speed_mb_per_second, source_last_write_utc FROM history";

    private readonly string _databasePath;
    private readonly string _connectionString;
    /// <summary>
    /// Set only after the schema statements succeed, so a first open that fails retries them on the
    /// next call. Nothing locks it.
    /// </summary>
    private bool _initialized;

    public HistoryRepository(string databasePath)
    {
        // The path is resolved against the current directory once, here. OpenAsync takes its
        // folder from it and GetStatsAsync reads the file size from it.
        _databasePath = Path.GetFullPath(databasePath);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString();
    }

    public async Task AddRecordsAsync(IReadOnlyList<HistoryRecordWriteItem> records, CancellationToken cancellationToken = default)
    {
        // An empty list returns before any connection is opened, so it neither creates the
        // database file nor the table.
        if (records.Count == 0)
        {
            return;
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // One transaction covers every insert, so the batch is written as a whole.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO history (file_name, file_path, ed2k_link, created_at, file_size_bytes, status_text, elapsed_ms, speed_mb_per_second, source_last_write_utc)
            VALUES (@fileName, @filePath, @link, @createdAt, @size, @status, @elapsed, @speed, @sourceWrite);
            """;
        // The parameters are created once. The loop only swaps their values per record, so the
        // same SQL text runs for every row.
        var fileName = command.Parameters.Add("@fileName", SqliteType.Text);
        var filePath = command.Parameters.Add("@filePath", SqliteType.Text);
        var link = command.Parameters.Add("@link", SqliteType.Text);
        var createdAt = command.Parameters.Add("@createdAt", SqliteType.Integer);
        var size = command.Parameters.Add("@size", SqliteType.Integer);
        var status = command.Parameters.Add("@status", SqliteType.Text);
        var elapsed = command.Parameters.Add("@elapsed", SqliteType.Integer);
        var speed = command.Parameters.Add("@speed", SqliteType.Real);
        var sourceWrite = command.Parameters.Add("@sourceWrite", SqliteType.Integer);

        foreach (var record in records)
        {
            fileName.Value = record.FileName;
            filePath.Value = record.FilePath;
            link.Value = record.Ed2kLink;
            // Only the ticks are stored. ReadRecordsAsync rebuilds them as Local, and PruneAsync
            // compares them with DateTime.Now ticks. A CreatedAt given in UTC would therefore be
            // shifted by the local offset in both places.
            createdAt.Value = record.CreatedAt.Ticks;
            size.Value = record.FileSizeBytes;
            status.Value = record.StatusText;
            // The cast to object? lets ?? pick DBNull.Value when the value is null, so the
            // nullable columns get SQL NULL.
            elapsed.Value = (object?)record.ElapsedMilliseconds ?? DBNull.Value;
            speed.Value = (object?)record.SpeedMbPerSecond ?? DBNull.Value;
            // Stored as UTC ticks. TryFindReusableRecordAsync compares against them exactly, and
            // ReadRecordsAsync restores them with DateTimeKind.Utc.
            sourceWrite.Value = (object?)record.SourceLastWriteUtc?.Ticks ?? DBNull.Value;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Reached only after every row has been inserted. An exception or cancellation before this
        // point disposes the transaction without committing, so none of the batch is kept.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 同一路径、同一大小、同一源文件修改时间的最新一条记录；没有则返回 null。
    /// </summary>
    public async Task<HistoryRecordItem?> TryFindReusableRecordAsync(
        string filePath,
        long fileSizeBytes,
        DateTime sourceLastWriteUtc,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A match needs the path (case-folded), the exact size and the exact tick count to agree.
        // A row whose source_last_write_utc is NULL never matches, because NULL = value is not
        // true in SQL. Newest created_at wins, with the higher id breaking ties, and LIMIT 1 keeps
        // one row.
        command.CommandText = SelectColumns +
            " WHERE file_path = @filePath COLLATE NOCASE AND file_size_bytes = @size AND source_last_write_utc = @sourceWrite" +
            " ORDER BY created_at DESC, id DESC LIMIT 1;";
        command.Parameters.AddWithValue("@filePath", filePath);
        command.Parameters.AddWithValue("@size", fileSizeBytes);
        command.Parameters.AddWithValue("@sourceWrite", sourceLastWriteUtc.Ticks);
        var records = await ReadRecordsAsync(command, cancellationToken).ConfigureAwait(false);
        // The query has LIMIT 1, so the list holds at most one record.
        return records.Count > 0 ? records[0] : null;
    }

    /// <summary>
    /// 删除早于 <paramref name="keepDays"/> 天的记录，并只保留最新的 <paramref name="maxRecords"/> 条；0 表示不限。
    /// </summary>
    public async Task PruneAsync(int maxRecords, int keepDays, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A keepDays of zero or less skips the age prune altogether.
        if (keepDays > 0)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM history WHERE created_at < @cutoff;";
            // Example: with keepDays 30, every row created more than 30 days before the current
            // local time is deleted.
            command.Parameters.AddWithValue("@cutoff", DateTime.Now.AddDays(-keepDays).Ticks);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // This runs after the age prune, so the count applies to the rows that are left. Example:
        // with maxRecords 500 and 800 rows remaining, the 300 oldest by created_at and then id are
        // deleted.
        if (maxRecords > 0)
        {
            await using var command = connection.CreateCommand();
            command.CommandText =
                "DELETE FROM history WHERE id NOT IN (SELECT id FROM history ORDER BY created_at DESC, id DESC LIMIT @maxRecords);";
            command.Parameters.AddWithValue("@maxRecords", maxRecords);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 按条件查询，最新的在前；为 null 或空白的条件不参与筛选。关键字匹配文件名、路径或链接。
    /// </summary>
    public async Task<IReadOnlyList<HistoryRecordItem>> QueryAsync(
        DateTime? startTime,
        DateTime? endTime,
        string? keyword,
        long? minSizeBytes,
        long? maxSizeBytes,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Each condition adds its parameter at the same time, so every placeholder in the final
        // SQL has a value and no unused parameter is bound.
        var conditions = new List<string>();
        if (startTime.HasValue)
        {
            conditions.Add("created_at >= @startTime");
            command.Parameters.AddWithValue("@startTime", startTime.Value.Ticks);
        }

        if (endTime.HasValue)
        {
            conditions.Add("created_at <= @endTime");
            command.Parameters.AddWithValue("@endTime", endTime.Value.Ticks);
        }

        // A whitespace-only keyword adds no filter. Any other keyword is trimmed before matching.
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // instr on lower() on both sides does a case-insensitive substring test. For example,
            // "abc" matches "xABCy.bin". SQLite's lower() only folds ASCII letters, so other
            // scripts must match case exactly.
            conditions.Add("(instr(lower(file_name), lower(@keyword)) > 0 OR instr(lower(file_path), lower(@keyword)) > 0 OR instr(lower(ed2k_link), lower(@keyword)) > 0)");
            command.Parameters.AddWithValue("@keyword", keyword.Trim());
        }

        if (minSizeBytes.HasValue)
        {
            conditions.Add("file_size_bytes >= @minSize");
            command.Parameters.AddWithValue("@minSize", minSizeBytes.Value);
        }

        if (maxSizeBytes.HasValue)
        {
            conditions.Add("file_size_bytes <= @maxSize");
            command.Parameters.AddWithValue("@maxSize", maxSizeBytes.Value);
        }

        // With no conditions the query returns every row. The sort order is always newest
        // created_at first, then higher id.
        command.CommandText = SelectColumns +
            (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : string.Empty) +
            " ORDER BY created_at DESC, id DESC;";
        return await ReadRecordsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ids with no matching row delete nothing. An empty sequence still opens the database and
    /// commits an empty transaction.
    /// </summary>
    public async Task DeleteByIdsAsync(IEnumerable<long> ids, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM history WHERE id = @id;";
        var idParameter = command.Parameters.Add("@id", SqliteType.Integer);
        foreach (var id in ids)
        {
            idParameter.Value = id;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task ClearAllAsync(CancellationToken cancellationToken = default)
        => ExecuteAsync("DELETE FROM history;", cancellationToken);

    /// <summary>
    /// ExecuteAsync runs with no transaction, which VACUUM needs. With SQLite's default settings,
    /// deleted rows leave free pages in the file until VACUUM rebuilds it.
    /// </summary>
    public Task VacuumAsync(CancellationToken cancellationToken = default)
        => ExecuteAsync("VACUUM;", cancellationToken);

    public async Task<HistoryDatabaseStats> GetStatsAsync(CancellationToken cancellationToken = default)
    {
        long recordCount;
        // The connection and command are disposed at the end of this block, before the file size
        // is read.
        await using (var connection = await OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT COUNT(*) FROM history;";
            recordCount = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        }

        var file = new FileInfo(_databasePath);
        return new HistoryDatabaseStats
        {
            RecordCount = recordCount,
            DatabaseSizeBytes = file.Exists ? file.Length : 0
        };
    }

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        if (!_initialized)
        {
            // SQLite creates a missing database file but not missing folders, so the folder is
            // created first.
            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        }

        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        if (!_initialized)
        {
            // CREATE ... IF NOT EXISTS is idempotent, so two first calls at once do no harm.
            await using var command = connection.CreateCommand();
            command.CommandText =
                """
                CREATE TABLE IF NOT EXISTS history (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    file_name TEXT NOT NULL,
                    file_path TEXT NOT NULL,
                    ed2k_link TEXT NOT NULL,
                    created_at INTEGER NOT NULL,
                    file_size_bytes INTEGER NOT NULL,
                    status_text TEXT NOT NULL,
                    elapsed_ms INTEGER NULL,
                    speed_mb_per_second REAL NULL,
                    source_last_write_utc INTEGER NULL);
                CREATE INDEX IF NOT EXISTS ix_history_created_at ON history (created_at);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            _initialized = true;
        }

        return connection;
    }

    private static async Task<IReadOnlyList<HistoryRecordItem>> ReadRecordsAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        var records = new List<HistoryRecordItem>();
        // The reader is disposed when this method returns, which happens before the caller
        // disposes the command and the connection.
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            records.Add(new HistoryRecordItem
            {
                Id = reader.GetInt64(0),
                FileName = reader.GetString(1),
                FilePath = reader.GetString(2),
                Ed2kLink = reader.GetString(3),
                CreatedAt = new DateTime(reader.GetInt64(4), DateTimeKind.Local),
                FileSizeBytes = reader.GetInt64(5),
                StatusText = reader.GetString(6),
                ElapsedMilliseconds = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                SpeedMbPerSecond = reader.IsDBNull(8) ? null : reader.GetDouble(8),
                SourceLastWriteUtc = reader.IsDBNull(9) ? null : new DateTime(reader.GetInt64(9), DateTimeKind.Utc)
            });
        }

        return records;
    }
}
