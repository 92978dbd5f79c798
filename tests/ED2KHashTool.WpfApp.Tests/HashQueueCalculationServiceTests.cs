/*
 * Checks the single-file calculation service against real files in a per-test temporary folder. A
 * hashed file's link reaches the history database, and a later run with duplicate skipping reuses
 * it. A missing file fails without a result. A cancellation that arrives as the finished file is
 * reported leaves it finished and counted once. Every test goes through one helper that stubs all
 * service callbacks except the queue-metric and taskbar-completion ones. The "Data folder"
 * collection keeps these tests from running in parallel with the other test classes in that
 * collection.
 */
using ED2KHashTool.WpfApp.Features.Queueing;
using ED2KHashTool.WpfApp.Models;
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.Tests;

[Collection("Data folder")]
public sealed class HashQueueCalculationServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, and Dispose deletes
    /// it with all its contents.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task CalculatedFileReachesHistoryAndIsReusedWhenDuplicatesAreSkipped()
    {
        // The settings are saved before the snapshot is loaded, so the snapshot used below has
        // history recording on and duplicate handling set to "Skip".
        new SettingsService().Save(new AppSettings { HistoryRecordingEnabled = true, DuplicateFileHandlingMode = "Skip" });
        var settings = new HashCalculationSettingsProvider().Load();
        var path = Path.Combine(_directory, "abc.txt");
        File.WriteAllText(path, "abc");

        // The size 3 matches the three bytes just written to the file.
        var first = CreateItem(path, 3);
        var session = new CalculationHistorySession(settings);
        Assert.True(await CalculateAsync(first, settings, session));
        // Flushing writes the first session's records to the database, where the second session
        // has to find them.
        await session.FlushAsync(CancellationToken.None);
        Assert.Equal("完成", first.StatusText);
        // A448017AAF21D8525FC10AE87AA6729D is the MD4 digest of "abc", placed in the
        // name|size|hash fields of the link.
        Assert.Equal("ed2k://|file|abc.txt|3|A448017AAF21D8525FC10AE87AA6729D|/", first.Ed2kLink);

        // A new session finds the record only through the history database.
        var second = CreateItem(path, 3);
        Assert.True(await CalculateAsync(second, settings, new CalculationHistorySession(settings)));
        Assert.Equal("已跳过(历史重复)", second.StatusText);
        Assert.Equal(first.Ed2kLink, second.Ed2kLink);
    }

    [Fact]
    public async Task MissingFileFails()
    {
        var settings = new HashCalculationSettingsSnapshot();
        var item = CreateItem(Path.Combine(_directory, "gone.bin"), 10);

        Assert.False(await CalculateAsync(item, settings, new CalculationHistorySession(settings)));
        Assert.Equal("失败: 文件不存在", item.StatusText);
        Assert.False(item.HasResult);
    }

    [Fact]
    public async Task CancelAfterTheHashIsDoneKeepsTheFileFinishedAndCountedOnce()
    {
        var settings = new HashCalculationSettingsSnapshot { HistoryRecordingEnabled = true };
        var path = Path.Combine(_directory, "abc.txt");
        File.WriteAllText(path, "abc");
        var item = CreateItem(path, 3);
        using var cancellation = new CancellationTokenSource();
        // The test sums the deltas the service reports for the queue metrics, and a final 0 means
        // every increment was matched by a decrement.
        var running = 0;

        // The run is cancelled as the finished file is reported, before its history record is queued.
        Assert.True(await CalculateAsync(item, settings, new CalculationHistorySession(settings),
            (delta, _, _, _) => running += delta, (_, _, _) => cancellation.Cancel(), cancellation.Token));
        Assert.Equal(0, running);
        // The reservation is refused because the item already holds a finished result, so it
        // cannot be queued again.
        Assert.False(item.TryReserveForCalculation());
    }

    /// <summary>
    /// The write time is read from the file on disk, so it matches what the service sees for the
    /// same path.
    /// </summary>
    private static HashQueueCoreItem CreateItem(string path, long size)
        => new(path, Path.GetFileName(path), size, File.GetLastWriteTimeUtc(path), 0);

    /// <summary>
    /// Positional arguments follow the service's parameter order, and every callback not given by
    /// the caller is a no-op.
    /// </summary>
    private static Task<bool> CalculateAsync(
        HashQueueCoreItem item,
        HashCalculationSettingsSnapshot settings,
        CalculationHistorySession session,
        Action<int, int, int, int>? adjustQueueMetrics = null,
        Action<string, long, bool>? completeTaskbarProgress = null,
        CancellationToken cancellationToken = default)
        => new HashQueueCalculationService().CalculateSingleFileAsync(
            item,
            settings,
            session,
            adjustQueueMetrics ?? ((_, _, _, _) => { }),
            () => { },
            (_, _) => { },
            (_, _, _) => { },
            completeTaskbarProgress ?? ((_, _, _) => { }),
            _ => Task.CompletedTask,
            (_, _) => { },
            cancellationToken);
}
