/*
 * Hashes one queued file and keeps the item, the queue counters, its grid row, the taskbar and the
 * log in step with the outcome. When duplicate skipping is on, a history record with a non-blank
 * link is reused instead of hashing. Otherwise the item is marked running and hashed, with
 * throttled progress callbacks, and then finished as a success, a failure or a cancellation. The
 * four adjustQueueMetrics arguments are deltas to the running, completed, result and exportable
 * counts, and each path that adds one to running also removes it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ED2K_Hash_Tool.Features.Core;
using ED2KHashTool.WpfApp.Models;
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.Features.Queueing;

public sealed class HashQueueCalculationService
{
    /// <summary>
    /// One hasher instance is created with the service and reused for every file it calculates.
    /// </summary>
    private readonly Ed2kBlueHasher _hasher = new();
    /// <summary>
    /// A progress callback reaches the UI only when at least this many milliseconds have passed,
    /// the percent has moved by ProgressUiUpdateMinPercentStep points, or the file is complete.
    /// </summary>
    private const int ProgressUiUpdateMinIntervalMs = 120;
    private const double ProgressUiUpdateMinPercentStep = 0.2;

    /// <summary>
    /// Returns true for a hash or a skipped duplicate and false for a handled failure. Cancellation
    /// is rethrown to the caller after the running count has been undone.
    /// </summary>
    public async Task<bool> CalculateSingleFileAsync(
        HashQueueCoreItem item,
        HashCalculationSettingsSnapshot settings,
        CalculationHistorySession historySession,
        Action<int, int, int, int> adjustQueueMetrics,
        Action queueMetricsRefresh,
        Action<int, bool> queueRowUpdate,
        Action<string, long, long> reportTaskbarProgress,
        Action<string, long, bool> completeTaskbarProgress,
        Func<CancellationToken, Task> pauseGateAsync,
        Action<string, string> appendLog,
        CancellationToken cancellationToken)
    {
        // The gate is awaited before any state changes and outside the try block, so a
        // cancellation here leaves the item and the counters untouched.
        await pauseGateAsync(cancellationToken);

        if (settings.SkipDuplicateFiles)
        {
            var reusableRecord = await historySession.TryFindReusableRecordAsync(
                item.FilePath,
                item.FileSizeBytes,
                item.SourceLastWriteUtc,
                cancellationToken);

            // A record with a blank link is not reused, and the file falls through to a normal
            // hash.
            if (reusableRecord is not null && !string.IsNullOrWhiteSpace(reusableRecord.Ed2kLink))
            {
                ApplySkippedDuplicateResult(item, reusableRecord);
                // A skipped file adds one to the completed, result and exportable counts without ever
                // touching the running count, so no decrement is owed.
                adjustQueueMetrics(0, 1, 1, 1);
                queueMetricsRefresh();
                queueRowUpdate(item.RowIndex, false);
                completeTaskbarProgress(item.FilePath, item.FileSizeBytes, true);
                appendLog("信息", $"已跳过重复文件: {item.FileName}");
                return true;
            }
        }

        var shouldEmitRealtimeProgress = ShouldEmitRealtimeProgress(item, settings);
        // The starting values let the first callback through: the last update time is 0 and the
        // last percent is -1, so a first report of 0% already differs by 1 point.
        var lastUiUpdateAt = 0L;
        var lastUiPercent = -1d;
        // Flag used with Interlocked; while one callback is inside the update block, any other
        // callback that arrives is dropped instead of waiting.
        var uiUpdatePending = 0;
        item.IsRunning = true;
        item.StatusText = "计算中";
        item.ProgressText = shouldEmitRealtimeProgress ? "0%" : "计算中";
        item.ElapsedMilliseconds = null;
        item.SpeedMbPerSecond = null;
        item.CompletedAt = null;
        // Running +1, which the success and both catch paths each undo with -1.
        adjustQueueMetrics(1, 0, 0, 0);
        queueMetricsRefresh();
        if (shouldEmitRealtimeProgress)
        {
            // Without realtime progress the row is not refreshed here, so it first changes on
            // screen when the file finishes.
            queueRowUpdate(item.RowIndex, false);
        }

        try
        {
            var watch = Stopwatch.StartNew();
            var link = await _hasher.ComputeLinkAsync(
                item.FilePath,
                pauseGateAsync,
                cancellationToken,
                (processed, total) =>
                {
                    // An unknown or zero total gives 0% rather than dividing by zero; for example,
                    // 5,242,880 of 10,485,760 bytes gives 50.
                    var percent = total <= 0 ? 0 : processed * 100d / total;
                    var now = Environment.TickCount64;
                    var reachedCompletion = total > 0 && processed >= total;
                    var shouldUpdateByTime = now - lastUiUpdateAt >= ProgressUiUpdateMinIntervalMs;
                    var shouldUpdateByPercent = Math.Abs(percent - lastUiPercent) >= ProgressUiUpdateMinPercentStep;
                    if (!reachedCompletion && !shouldUpdateByTime && !shouldUpdateByPercent)
                    {
                        return;
                    }

                    if (Interlocked.Exchange(ref uiUpdatePending, 1) == 1)
                    {
                        return;
                    }

                    try
                    {
                        if (shouldEmitRealtimeProgress)
                        {
                            item.ProgressText = total > 0
                                ? $"{percent:0.00}%"
                                : "处理中";
                            queueRowUpdate(item.RowIndex, false);
                            // When the hasher gives no total, the item's recorded size stands in
                            // as the taskbar maximum.
                            reportTaskbarProgress(item.FilePath, processed, total > 0 ? total : item.FileSizeBytes);
                        }

                        // The throttle state moves on even when nothing is shown, so callbacks
                        // stay throttled in that mode too.
                        lastUiPercent = percent;
                        lastUiUpdateAt = Environment.TickCount64;
                    }
                    finally
                    {
                        // Cleared in finally so an exception thrown by a UI callback cannot leave
                        // every later progress report dropped.
                        Interlocked.Exchange(ref uiUpdatePending, 0);
                    }
                },
                settings.IsHighPerformanceMode,
                settings.LargeFileParallelism,
                settings.LargeFileChunkParallelism);
            watch.Stop();

            var completedAt = DateTime.Now;
            // Speed in MB of 1,048,576 bytes per second: 104,857,600 bytes in 2,000 ms gives 100 /
            // 2 = 50. A zero elapsed time gives null, which the log prints as 0.00.
            double? speedMbPerSecond = watch.ElapsedMilliseconds > 0
                ? item.FileSizeBytes / 1024d / 1024d / (watch.ElapsedMilliseconds / 1000d)
                : null;
            item.Ed2kLink = link;
            item.StatusText = "完成";
            item.ProgressText = "100%";
            item.ElapsedMilliseconds = watch.ElapsedMilliseconds;
            item.CompletedAt = completedAt;
            item.SpeedMbPerSecond = speedMbPerSecond;
            item.IsRunning = false;
            // State 2 means the item cannot be reserved again until it is reset.
            item.MarkCalculationFinished();
            adjustQueueMetrics(-1, 1, 1, 1);
            queueMetricsRefresh();
            queueRowUpdate(item.RowIndex, false);
            completeTaskbarProgress(item.FilePath, item.FileSizeBytes, true);
            if (!settings.IsHighPerformanceMode)
            {
                appendLog("成功", $"{item.FileName} 计算完成，耗时 {watch.ElapsedMilliseconds} ms，{speedMbPerSecond.GetValueOrDefault():0.00} MB/s");
            }

            var historyRecord = BuildHistoryRecord(
                item,
                link,
                completedAt,
                watch.ElapsedMilliseconds,
                speedMbPerSecond);
            // The item is already finished and counted, so a cancellation from here on does not
            // reach the handler below; the record is kept and the queue stops at the next file.
            await historySession.EnqueueAsync(historyRecord, CancellationToken.None);
            return true;
        }
        catch (OperationCanceledException)
        {
            item.IsRunning = false;
            // The reservation goes back to 0 so a later run can reserve and calculate this file
            // again.
            item.ResetCalculationReservation();
            adjustQueueMetrics(-1, 0, 0, 0);
            queueMetricsRefresh();
            throw;
        }
        catch (Exception ex)
        {
            var reason = FailureReasonFormatter.GetCalculationReason(ex);
            var failedText = $"失败: {reason}";
            item.StatusText = failedText;
            item.ProgressText = failedText;
            item.ElapsedMilliseconds = null;
            item.SpeedMbPerSecond = null;
            item.CompletedAt = DateTime.Now;
            item.IsRunning = false;
            item.MarkCalculationFinished();
            // A failure still counts as exportable, but not as completed, and the reservation stays
            // finished so the file is not retried automatically.
            adjustQueueMetrics(-1, 0, 0, 1);
            queueMetricsRefresh();
            queueRowUpdate(item.RowIndex, false);
            completeTaskbarProgress(item.FilePath, item.FileSizeBytes, false);
            appendLog("错误", $"文件计算失败: {item.FileName} ({reason})");
            return false;
        }
    }

    /// <summary>
    /// Normal mode always shows live progress; high-performance mode shows it only for files of at
    /// least 1,048,576 bytes.
    /// </summary>
    private static bool ShouldEmitRealtimeProgress(
        HashQueueCoreItem item,
        HashCalculationSettingsSnapshot settings)
    {
        if (!settings.IsHighPerformanceMode)
        {
            return true;
        }

        // 高性能模式下，小文件无需实时进度刷新，避免分片回调把 Dispatcher 队列灌满。
        return item.FileSizeBytes >= 1_048_576L; // 1 MB
    }

    /// <summary>
    /// The record carries the path, size and source last-write time, the same values the duplicate
    /// lookup is given, so a later run can find it.
    /// </summary>
    private static HistoryRecordWriteItem BuildHistoryRecord(HashQueueCoreItem item, string link, DateTime completedAt, long elapsedMilliseconds, double? speedMbPerSecond)
    {
        return new HistoryRecordWriteItem
        {
            Ed2kLink = link,
            FileSizeBytes = item.FileSizeBytes,
            CreatedAt = completedAt,
            FileName = item.FileName,
            FilePath = item.FilePath,
            StatusText = "完成",
            ElapsedMilliseconds = elapsedMilliseconds,
            SpeedMbPerSecond = speedMbPerSecond,
            SourceLastWriteUtc = item.SourceLastWriteUtc
        };
    }

    /// <summary>
    /// Takes the link and speed from the history record, sets elapsed to 0 and the completion time
    /// to now, and leaves IsRunning as it is.
    /// </summary>
    private static void ApplySkippedDuplicateResult(HashQueueCoreItem item, HistoryRecordItem duplicateRecord)
    {
        item.Ed2kLink = duplicateRecord.Ed2kLink;
        item.StatusText = "已跳过(历史重复)";
        item.ProgressText = "已跳过";
        item.ElapsedMilliseconds = 0;
        item.SpeedMbPerSecond = duplicateRecord.SpeedMbPerSecond;
        item.CompletedAt = DateTime.Now;
        item.MarkCalculationFinished();
    }
}
