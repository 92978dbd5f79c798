/*
 * Stores an ED2K link library in SQLite: boards, subsets that may sit under a board, and resources
 * placed in at most one of each. Every public method opens its own connection through OpenAsync,
 * which creates the folder and schema on the first successful call per instance. Each write method
 * runs inside one transaction, so a failure leaves nothing half applied. Writes that name a board
 * or subset go through ResolvePlacementAsync and FindOrCreateAsync, which turn blank names into
 * null and create missing entries inside the same transaction. Import parses links with LinkRegex
 * and relies on a unique index over hash and size to drop repeats.
 */
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using ED2KHashTool.WpfApp.Models.ResourceManager;
using Microsoft.Data.Sqlite;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 资源库的 SQLite 存取，数据库为程序目录下的 Data/resources.db，目录和表在第一次使用时创建。
/// 板块与子集按名称查找（忽略大小写），不存在时创建；同一文件指哈希（忽略大小写）与大小都相同。
/// </summary>
public sealed class ResourceManagerService
{
    // Matches ed2k://|file|name|size|hash|/ , with any parts such as h=… or p=… between the hash
    // and the closing /; a line may hold several links.
    private static readonly Regex LinkRegex = new(
        @"ed2k://\|file\|(?<name>[^|\r\n]+)\|(?<size>\d{1,18})\|(?<hash>[0-9a-f]{32})\|(?:[^|\s/][^|\s]*\|)*/",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Left joins keep resources with no board or subset, and IFNULL turns their missing names into
    /// empty strings so the reader's GetString calls never meet NULL. The column order here is the
    /// index order ListResourcesAsync reads by.
    /// </summary>
    private const string SelectResources =
        """
        SELECT r.id, r.ed2k_link, r.file_name, r.file_size_bytes, r.board_id, IFNULL(b.name, ''), r.subset_id, IFNULL(s.name, ''),
               r.tags, r.note, r.is_favorite, r.source_name
        FROM resources r
        LEFT JOIN boards b ON b.id = r.board_id
        LEFT JOIN subsets s ON s.id = r.subset_id
        ORDER BY r.id DESC;
        """;

    /// <summary>
    /// COLLATE NOCASE makes the lookup ignore ASCII case; if several boards match, the lowest id
    /// wins.
    /// </summary>
    private const string FindBoardSql = "SELECT id FROM boards WHERE name = @name COLLATE NOCASE ORDER BY id LIMIT 1;";
    /// <summary>
    /// The trailing SELECT hands back the new row's id, which FindOrCreateAsync reads as a scalar.
    /// </summary>
    private const string InsertBoardSql = "INSERT INTO boards (name) VALUES (@name); SELECT last_insert_rowid();";
    // "board_id IS @boardId" also matches NULL, so subsets with no board are found too.
    private const string FindSubsetSql = "SELECT id FROM subsets WHERE name = @name COLLATE NOCASE AND board_id IS @boardId ORDER BY id LIMIT 1;";
    /// <summary>
    /// board_id may be NULL here, giving a subset that belongs to no board.
    /// </summary>
    private const string InsertSubsetSql = "INSERT INTO subsets (name, board_id) VALUES (@name, @boardId); SELECT last_insert_rowid();";

    private readonly string _databasePath;
    private readonly string _connectionString;
    private bool _initialized;

    public ResourceManagerService()
    {
        // Beside history.db, so the library follows the install folder like the history does.
        _databasePath = Path.Combine(AppContext.BaseDirectory, "Data", "resources.db");
        // The builder quotes the path as needed, so folders with spaces or semicolons still form a
        // valid connection string.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString();
    }

    public async Task<IReadOnlyList<Ed2kBoardItem>> ListBoardsAsync()
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Sorted by name ignoring case, with id breaking ties between equal names.
        command.CommandText = "SELECT id, name FROM boards ORDER BY name COLLATE NOCASE, id;";
        var boards = new List<Ed2kBoardItem>();
        await using DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            boards.Add(new Ed2kBoardItem { Id = reader.GetInt64(0), Name = reader.GetString(1) });
        }

        return boards;
    }

    public async Task<IReadOnlyList<Ed2kSubsetItem>> ListSubsetsAsync()
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, name, board_id FROM subsets ORDER BY name COLLATE NOCASE, id;";
        var subsets = new List<Ed2kSubsetItem>();
        await using DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            subsets.Add(new Ed2kSubsetItem
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                BoardId = reader.IsDBNull(2) ? null : reader.GetInt64(2)
            });
        }

        return subsets;
    }

    /// <summary>列出全部资源，最新导入的在前。</summary>
    public async Task<IReadOnlyList<Ed2kResourceItem>> ListResourcesAsync()
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = SelectResources;
        var resources = new List<Ed2kResourceItem>();
        await using DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // Reads by column index, so it must follow the column order of SelectResources;
            // is_favorite is stored as 0 or 1 and any nonzero value reads as true.
            resources.Add(new Ed2kResourceItem
            {
                Id = reader.GetInt64(0),
                Ed2kLink = reader.GetString(1),
                FileName = reader.GetString(2),
                FileSizeBytes = reader.GetInt64(3),
                BoardId = reader.IsDBNull(4) ? null : reader.GetInt64(4),
                BoardName = reader.GetString(5),
                SubsetId = reader.IsDBNull(6) ? null : reader.GetInt64(6),
                SubsetName = reader.GetString(7),
                Tags = reader.GetString(8),
                Note = reader.GetString(9),
                IsFavorite = reader.GetInt64(10) != 0,
                SourceName = reader.GetString(11)
            });
        }

        return resources;
    }

    /// <summary>
    /// 逐行读取各来源中的 ED2K 链接。非空且不含有效链接的行计为无效；库中已有或本次已导入的同一文件计为重复；
    /// 其余按选项的板块、子集、标签、备注与收藏标记加入，并记下来源名称。
    /// </summary>
    public async Task<Ed2kResourceImportResult> ImportAsync(IReadOnlyList<Ed2kImportSource> sources, Ed2kResourceImportOptions options)
    {
        // invalid counts lines, while the other two count individual links, so a line holding
        // three links can add three to imported or duplicates.
        int imported = 0, duplicates = 0, invalid = 0;
        await using var connection = await OpenAsync().ConfigureAwait(false);
        // One transaction for the whole import: disposing it uncommitted after an exception rolls
        // back every insert and any board or subset created below.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
        // Placement is resolved once, so every imported link lands in the same board and subset.
        var (boardId, subsetId) = await ResolvePlacementAsync(connection, transaction, options.BoardName, options.SubsetName).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The unique index on (file_hash, file_size_bytes) turns a repeat of the same file into an
        // ignored insert, whether it is already stored or came earlier in this import.
        command.CommandText =
            """
            INSERT OR IGNORE INTO resources (ed2k_link, file_name, file_size_bytes, file_hash, board_id, subset_id, tags, note, is_favorite, source_name, created_at)
            VALUES (@link, @fileName, @size, @hash, @boardId, @subsetId, @tags, @note, @favorite, @source, @createdAt);
            """;
        // The per-link parameters are created once and only their values change inside the loop;
        // the others stay fixed for the whole import.
        var link = command.Parameters.Add("@link", SqliteType.Text);
        var fileName = command.Parameters.Add("@fileName", SqliteType.Text);
        var size = command.Parameters.Add("@size", SqliteType.Integer);
        var hash = command.Parameters.Add("@hash", SqliteType.Text);
        var source = command.Parameters.Add("@source", SqliteType.Text);
        command.Parameters.AddWithValue("@boardId", (object?)boardId ?? DBNull.Value);
        command.Parameters.AddWithValue("@subsetId", (object?)subsetId ?? DBNull.Value);
        // Tags and note are trimmed once, so leading or trailing spaces never reach the stored
        // rows.
        command.Parameters.AddWithValue("@tags", options.Tags.Trim());
        command.Parameters.AddWithValue("@note", options.Note.Trim());
        command.Parameters.AddWithValue("@favorite", options.MarkAsFavorite ? 1 : 0);
        // Taken once, so every row from this import shares the same created_at in local-time
        // ticks.
        command.Parameters.AddWithValue("@createdAt", DateTime.Now.Ticks);

        foreach (var importSource in sources)
        {
            // Every link from one source records that source's trimmed name.
            source.Value = importSource.SourceName.Trim();
            // Splitting on '\n' alone leaves a '\r' at the end of CRLF lines; a lone '\r' still
            // counts as blank, and the regex excludes '\r' from names, so a link still matches up
            // to its closing slash.
            foreach (var line in importSource.Content.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Matches can sit anywhere in a line and text around a link is ignored; a
                // non-blank line with no match adds one to invalid.
                var matches = LinkRegex.Matches(line);
                if (matches.Count == 0)
                {
                    invalid++;
                    continue;
                }

                foreach (Match match in matches)
                {
                    link.Value = match.Value;
                    fileName.Value = match.Groups["name"].Value;
                    // Cannot overflow: the size group holds at most 18 digits, and
                    // 999999999999999999 is below long.MaxValue (9223372036854775807).
                    size.Value = long.Parse(match.Groups["size"].Value);
                    // Stored upper case because the unique index compares text exactly; without
                    // this the same hash in two letter cases would count as two files.
                    hash.Value = match.Groups["hash"].Value.ToUpperInvariant();
                    // One changed row means a new resource; zero means the insert was ignored and
                    // the link is a duplicate.
                    if (await command.ExecuteNonQueryAsync().ConfigureAwait(false) > 0)
                    {
                        imported++;
                    }
                    else
                    {
                        duplicates++;
                    }
                }
            }
        }

        // Nothing from this import is visible to other connections until this commit.
        await transaction.CommitAsync().ConfigureAwait(false);
        return new Ed2kResourceImportResult { ImportedCount = imported, DuplicateCount = duplicates, InvalidCount = invalid };
    }

    /// <summary>
    /// Replaces a resource's placement, tags and note together; blank board or subset names clear
    /// that placement, missing ones are created, and an unknown id changes no row without raising
    /// an error.
    /// </summary>
    public async Task UpdateResourceDetailsAsync(long id, string boardName, string subsetName, string tags, string note)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
        var (boardId, subsetId) = await ResolvePlacementAsync(connection, transaction, boardName, subsetName).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE resources SET board_id = @boardId, subset_id = @subsetId, tags = @tags, note = @note WHERE id = @id;";
        command.Parameters.AddWithValue("@boardId", (object?)boardId ?? DBNull.Value);
        command.Parameters.AddWithValue("@subsetId", (object?)subsetId ?? DBNull.Value);
        command.Parameters.AddWithValue("@tags", tags.Trim());
        command.Parameters.AddWithValue("@note", note.Trim());
        command.Parameters.AddWithValue("@id", id);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>把资源移到指定板块和子集；板块名为空表示未分类。</summary>
    public async Task MoveResourcesAsync(IReadOnlyList<long> ids, string boardName, string subsetName)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
        // Runs before the loop, so even an empty id list still creates a named board or subset
        // that did not exist.
        var (boardId, subsetId) = await ResolvePlacementAsync(connection, transaction, boardName, subsetName).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE resources SET board_id = @boardId, subset_id = @subsetId WHERE id = @id;";
        command.Parameters.AddWithValue("@boardId", (object?)boardId ?? DBNull.Value);
        command.Parameters.AddWithValue("@subsetId", (object?)subsetId ?? DBNull.Value);
        // The id parameter is reused for each id inside one transaction, so the move applies to
        // all ids or, on failure, to none.
        var idParameter = command.Parameters.Add("@id", SqliteType.Integer);
        foreach (var id in ids)
        {
            idParameter.Value = id;
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Both setters overwrite the whole field with the trimmed value; an empty string clears it.
    /// </summary>
    public Task SetTagsAsync(IReadOnlyList<long> ids, string tags)
        => UpdateTextAsync("UPDATE resources SET tags = @value WHERE id = @id;", ids, tags);

    public Task SetNoteAsync(IReadOnlyList<long> ids, string note)
        => UpdateTextAsync("UPDATE resources SET note = @value WHERE id = @id;", ids, note);

    /// <summary>在板块下添加子集（boardId 为 null 时不属于任何板块）；同名子集已存在时不重复添加。</summary>
    public async Task AddSubsetAsync(long? boardId, string subsetName)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
        // A blank name returns null without inserting, so the transaction commits with no change;
        // boardId is stored as given.
        await FindOrCreateAsync(connection, transaction, FindSubsetSql, InsertSubsetSql, subsetName, boardId).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
    }

    private async Task UpdateTextAsync(string sql, IReadOnlyList<long> ids, string value)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("@value", value.Trim());
        var idParameter = command.Parameters.Add("@id", SqliteType.Integer);
        foreach (var id in ids)
        {
            idParameter.Value = id;
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A blank board means no board; a blank subset means no subset. The subset is looked up under
    /// the resolved board, so the same subset name under two boards stays two subsets.
    /// </summary>
    private static async Task<(long? BoardId, long? SubsetId)> ResolvePlacementAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string boardName,
        string subsetName)
    {
        // The board is resolved first because the subset lookup and insert depend on its id. A
        // blank board gives null, which makes the subset one with no board: board " " with subset
        // "A" finds or creates subset A with board_id NULL.
        var boardId = await FindOrCreateAsync(connection, transaction, FindBoardSql, InsertBoardSql, boardName, null).ConfigureAwait(false);
        var subsetId = await FindOrCreateAsync(connection, transaction, FindSubsetSql, InsertSubsetSql, subsetName, boardId).ConfigureAwait(false);
        return (boardId, subsetId);
    }

    /// <summary>
    /// Finds a board or subset by name ignoring case, or inserts it; returns null for a blank name.
    /// </summary>
    private static async Task<long?> FindOrCreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string findSql,
        string insertSql,
        string name,
        long? boardId)
    {
        // Trimming before both lookup and insert means " X " and "x" find the same entry, and
        // stored names never carry outer spaces.
        var trimmedName = name.Trim();
        if (trimmedName.Length == 0)
        {
            return null;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = findSql;
        command.Parameters.AddWithValue("@name", trimmedName);
        // Both parameters stay bound when the command text is switched to the insert below, so the
        // insert reuses them.
        command.Parameters.AddWithValue("@boardId", (object?)boardId ?? DBNull.Value);
        // A found row's id arrives as a long; no row gives null, which fails the pattern and falls
        // through to the insert.
        if (await command.ExecuteScalarAsync().ConfigureAwait(false) is long existingId)
        {
            return existingId;
        }

        command.CommandText = insertSql;
        return Convert.ToInt64(await command.ExecuteScalarAsync().ConfigureAwait(false));
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        if (!_initialized)
        {
            // SQLite can create the database file but not its folder, so the Data directory is
            // made first; CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        }

        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        if (!_initialized)
        {
            // CREATE ... IF NOT EXISTS is idempotent, so two first calls at once do no harm.
            await using var command = connection.CreateCommand();
            // AUTOINCREMENT keeps ids growing, so ORDER BY id DESC lists the newest first. Board
            // and subset names carry no unique constraint; FindOrCreateAsync's lookup before
            // insert is what keeps them from repeating. The unique index on hash and size is what
            // ImportAsync's INSERT OR IGNORE depends on.
            command.CommandText =
                """
                CREATE TABLE IF NOT EXISTS boards (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    name TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS subsets (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    name TEXT NOT NULL,
                    board_id INTEGER NULL REFERENCES boards (id));
                CREATE TABLE IF NOT EXISTS resources (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ed2k_link TEXT NOT NULL,
                    file_name TEXT NOT NULL,
                    file_size_bytes INTEGER NOT NULL,
                    file_hash TEXT NOT NULL,
                    board_id INTEGER NULL REFERENCES boards (id),
                    subset_id INTEGER NULL REFERENCES subsets (id),
                    tags TEXT NOT NULL,
                    note TEXT NOT NULL,
                    is_favorite INTEGER NOT NULL,
                    source_name TEXT NOT NULL,
                    created_at INTEGER NOT NULL);
                CREATE UNIQUE INDEX IF NOT EXISTS ux_resources_file ON resources (file_hash, file_size_bytes);
                """;
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            // Set only after the schema script succeeds, so a failed script is retried on the next
            // open.
            _initialized = true;
        }

        // The caller owns the returned open connection and disposes it.
        return connection;
    }
}
