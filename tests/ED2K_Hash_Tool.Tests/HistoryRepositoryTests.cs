/*
 * Checks the history repository against its own SQLite file in a per-instance temporary folder.
 * Records written through the batched writer round-trip with fresh IDs. A reusable record needs
 * the same path, size and source write time. Pruning works by age and by count. Queries filter by
 * date, keyword and size and return newest first. Delete, clear and stats are checked as well.
 * Helpers build minimal write items and read back only file names, so most asserts compare name
 * lists.
 */
namespace ED2K_Hash_Tool.Tests;

public class HistoryRepositoryTests : TempFolder
{
    /// <summary>
    /// Now is read once, so every record time in a test is relative to the same instant.
    /// </summary>
    private static readonly DateTime Now = DateTime.Now;
    private readonly HistoryRepository _repository;

    public HistoryRepositoryTests() => _repository = new HistoryRepository(Path.Combine(Dir, "Data", "history.db"));

    private static HistoryRecordWriteItem Item(string path, DateTime createdAt, long size = 100, string link = "ed2k://|file|x|100|00|/") =>
        new() { FileName = Path.GetFileName(path), FilePath = path, Ed2kLink = link, FileSizeBytes = size, CreatedAt = createdAt };

    private Task AddAsync(params HistoryRecordWriteItem[] items) => _repository.AddRecordsAsync(items);

    /// <summary>
    /// Each null argument leaves that filter off. The results come back newest first.
    /// </summary>
    private async Task<string[]> NamesAsync(DateTime? start = null, DateTime? end = null, string? keyword = null, long? min = null, long? max = null) =>
        (await _repository.QueryAsync(start, end, keyword, min, max)).Select(r => r.FileName).ToArray();

    [Fact]
    public async Task FlushedWriterRecords_RoundTripWithIds()
    {
        var full = new HistoryRecordWriteItem
        {
            FileName = "a.iso", FilePath = "/d/a.iso", Ed2kLink = "ed2k://|file|a.iso|7|AB|/", FileSizeBytes = 7,
            CreatedAt = Now, StatusText = "已计算", ElapsedMilliseconds = 42, SpeedMbPerSecond = 1.25,
            SourceLastWriteUtc = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc)
        };
        // The batch size of 10 is larger than the two queued items, so the rows reach the database
        // only at FlushAsync.
        var writer = new BatchedHistoryWriter(_repository, batchSize: 10);
        await writer.EnqueueAsync(full);
        await writer.EnqueueAsync(Item("/d/b.iso", Now.AddMinutes(-1)));
        await writer.FlushAsync();

        var records = await _repository.QueryAsync(null, null, null, null, null);
        Assert.Equal(2, records.Count);
        // records[0] is the full record because it is a minute newer than the other one.
        var r = records[0];
        Assert.True(r.Id > 0 && records[1].Id > 0 && r.Id != records[1].Id);
        Assert.Equal(
            (full.FileName, full.FilePath, full.Ed2kLink, full.FileSizeBytes, full.CreatedAt, full.StatusText, full.ElapsedMilliseconds, full.SpeedMbPerSecond, full.SourceLastWriteUtc),
            (r.FileName, r.FilePath, r.Ed2kLink, r.FileSizeBytes, r.CreatedAt, r.StatusText, r.ElapsedMilliseconds, r.SpeedMbPerSecond, r.SourceLastWriteUtc));
        // Optional fields left unset on the write item come back as null.
        Assert.Null(records[1].ElapsedMilliseconds);
        Assert.Null(records[1].SourceLastWriteUtc);
    }

    [Fact]
    public async Task TryFindReusableRecord_NeedsSamePathSizeAndWriteTime()
    {
        var written = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        HistoryRecordWriteItem At(DateTime createdAt, string link) =>
            new() { FilePath = "/d/Movie.mkv", Ed2kLink = link, FileSizeBytes = 100, CreatedAt = createdAt, SourceLastWriteUtc = written };
        // Two records share the path, size and write time and differ only in age and link.
        await AddAsync(At(Now.AddDays(-1), "old"), At(Now, "new"));

        // The path matches regardless of case, and the newer of the two records is returned.
        Assert.Equal("new", (await _repository.TryFindReusableRecordAsync("/D/MOVIE.MKV", 100, written))?.Ed2kLink);
        // Each of the three lookups changes exactly one key, and even one second of write-time
        // difference finds nothing.
        Assert.Null(await _repository.TryFindReusableRecordAsync("/d/Other.mkv", 100, written));
        Assert.Null(await _repository.TryFindReusableRecordAsync("/d/Movie.mkv", 101, written));
        Assert.Null(await _repository.TryFindReusableRecordAsync("/d/Movie.mkv", 100, written.AddSeconds(1)));
    }

    [Fact]
    public async Task PruneAsync_ByAgeThenByCount()
    {
        await AddAsync(Item("/d/10d", Now.AddDays(-10)), Item("/d/5d", Now.AddDays(-5)), Item("/d/1d", Now.AddDays(-1)), Item("/d/0d", Now));

        // Trace: a 7-day age limit removes only the 10-day record, and the 0 count leaves the
        // rest.
        await _repository.PruneAsync(0, 7);
        Assert.Equal(["0d", "1d", "5d"], await NamesAsync());

        // A count of 2 keeps the two newest records, and an age of 0 removes nothing further.
        await _repository.PruneAsync(2, 0);
        Assert.Equal(["0d", "1d"], await NamesAsync());
    }

    [Fact]
    public async Task QueryAsync_FiltersNewestFirst()
    {
        await AddAsync(
            Item("/d/alpha.iso", Now.AddHours(-2), size: 100),
            Item("/x/Folder/beta.mkv", Now.AddHours(-1), size: 2000),
            Item("/d/gamma.bin", Now, size: 50000, link: "ed2k://|file|gamma.bin|50000|CAFE|/"));

        // A whitespace-only keyword applies no filter.
        Assert.Equal(["gamma.bin", "beta.mkv", "alpha.iso"], await NamesAsync(keyword: "  "));
        // The window from 1.5 hours ago to 30 minutes ago holds only beta, created 1 hour ago.
        Assert.Equal(["beta.mkv"], await NamesAsync(start: Now.AddHours(-1.5), end: Now.AddMinutes(-30)));
        // The keyword is matched without regard to case, and it is searched in the name, in folder
        // names within the path, and in the link, so "cafe" finds gamma's hash.
        Assert.Equal(["alpha.iso"], await NamesAsync(keyword: "ALPHA"));
        Assert.Equal(["beta.mkv"], await NamesAsync(keyword: "folder"));
        Assert.Equal(["gamma.bin"], await NamesAsync(keyword: "cafe"));
        // Equal minimum and maximum show that both size bounds are inclusive.
        Assert.Equal(["beta.mkv"], await NamesAsync(min: 2000, max: 2000));
    }

    [Fact]
    public async Task DeleteClearAndStats()
    {
        await AddAsync(Item("/d/a", Now), Item("/d/b", Now), Item("/d/c", Now));
        // "/d/" matches every path, and the Where keeps the IDs of a and c.
        var ids = (await _repository.QueryAsync(null, null, "/d/", null, null)).Where(r => r.FileName != "b").Select(r => r.Id);

        var stats = await _repository.GetStatsAsync();
        Assert.Equal(3, stats.RecordCount);
        Assert.True(stats.DatabaseSizeBytes > 0);

        await _repository.DeleteByIdsAsync(ids.ToArray());
        Assert.Equal(["b"], await NamesAsync());

        await _repository.ClearAllAsync();
        Assert.Equal(0, (await _repository.GetStatsAsync()).RecordCount);
    }
}
