/*
 * Fills the history database that the page service reads, then checks that unfiltered results come
 * newest first and that the date, keyword and size filters each drop one record. The records are
 * written through HistoryRepository because the service opens the same file. Clearing the table
 * before and after the test keeps other runs from seeing these rows.
 */
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.Tests;

[Collection("Data folder")]
public sealed class HistoryPageServiceTests
{
    private const long MegaByte = 1024L * 1024L;

    [Fact]
    public async Task QueryAsync_AppliesEachFilter_NewestFirst_BlankStatusShownAsDone()
    {
        // The service opens this same file, so the test fills it through the repository.
        var repository = new HistoryRepository(Path.Combine(AppContext.BaseDirectory, "Data", "history.db"));
        // The database may still hold rows from another test, and leftover rows would change both
        // result lists.
        await repository.ClearAllAsync();
        try
        {
            // Each record except "keep" falls outside exactly one of the filters used below.
            await repository.AddRecordsAsync(
            [
                Record("keep.mkv", new DateTime(2024, 1, 2, 12, 0, 0), 100 * MegaByte, string.Empty),
                Record("early.mkv", new DateTime(2024, 1, 1, 12, 0, 0), 100 * MegaByte, string.Empty),
                Record("late.mkv", new DateTime(2024, 1, 4, 12, 0, 0), 100 * MegaByte, "复用"),
                Record("other.iso", new DateTime(2024, 1, 2, 13, 0, 0), 100 * MegaByte, string.Empty),
                Record("small.mkv", new DateTime(2024, 1, 2, 14, 0, 0), MegaByte, string.Empty),
                Record("large.mkv", new DateTime(2024, 1, 2, 15, 0, 0), 1024 * MegaByte, string.Empty)
            ]);
            var service = new HistoryPageService();

            // Passing null for every filter returns all records.
            var all = await service.QueryAsync(null, null, null, null, null);
            // The day range 2024-01-02 to 2024-01-03 drops early and late, the keyword "MKV" drops
            // other.iso even though file names are lower case, and 50 to 500 MB drops small (1 MB)
            // and large (1024 MB).
            var filtered = await service.QueryAsync(
                new DateTime(2024, 1, 2),
                new DateTime(2024, 1, 3),
                "MKV",
                50 * MegaByte,
                500 * MegaByte);

            // The order follows CreatedAt descending: the 4th, then 15:00, 14:00, 13:00 and 12:00
            // on the 2nd, then the 1st.
            Assert.Equal(
                ["late.mkv", "large.mkv", "small.mkv", "other.iso", "keep.mkv", "early.mkv"],
                all.Select(item => item.FileName));
            Assert.Equal("复用", all[0].Result);
            var kept = Assert.Single(filtered);
            Assert.Equal("keep.mkv", kept.FileName);
            // A record saved with an empty status is shown as "完成".
            Assert.Equal("完成", kept.Result);
        }
        finally
        {
            await repository.ClearAllAsync();
        }
    }

    /// <summary>
    /// The link uses an all-zero hash because none of the queries read it.
    /// </summary>
    private static HistoryRecordWriteItem Record(string fileName, DateTime createdAt, long sizeBytes, string statusText)
    {
        return new HistoryRecordWriteItem
        {
            FileName = fileName,
            FilePath = Path.Combine("media", fileName),
            Ed2kLink = $"ed2k://|file|{fileName}|{sizeBytes}|00000000000000000000000000000000|/",
            FileSizeBytes = sizeBytes,
            CreatedAt = createdAt,
            StatusText = statusText
        };
    }
}
