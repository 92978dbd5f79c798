/*
 * Runs an async worker over a list in consecutive slices of batchSize items and returns how many
 * calls returned true and how many returned false. Up to maxParallelism loops share each slice by
 * pulling indexes from a counter. A slice must finish completely before the next one starts, so
 * items from different slices never run at the same time.
 */
namespace ED2K_Hash_Tool.Features.Core;

/// <summary>
/// 统一计算批次队列调度器。
///
/// 当前大小文件批计算都走这里统一调度，按顺序跑普通计算，让进度展示和
/// 吞吐统计对顺序性更敏感。
///
/// 这里要保证：
/// - 对外仍然等价于一次完整的计算；
/// - 队列只是内部的切块和调度方式上的变化，不改变进度、报告或日志观感。
/// </summary>
public static class CalculationBatchQueueRunner {
    /// <summary>
    /// 运行一批计算 worker，并把它们按固定批次大小切块排队执行。
    /// </summary>
    /// <typeparam name="TItem">批次中的工作项类型。</typeparam>
    /// <param name="items">要计算的批次。</param>
    /// <param name="maxParallelism">最大并发 worker 数。</param>
    /// <param name="batchSize">每个子批次的大小。小于等于 <paramref name="maxParallelism"/> 时会退化成完整的并行批计算。</param>
    /// <param name="worker">每个工作项的执行逻辑。返回 <c>true</c> 表示成功，返回 <c>false</c> 表示失败。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>成功数和失败数。</returns>
    /// <remarks>
    /// 这是大小文件计算共享的调度入口。
    ///
    /// <paramref name="batchSize"/> 的作用不是“切成多个不同场景”，而是把同一波计算拆成多个
    /// 更小的连续批次，让 UI 和写盘节奏更容易保持稳定。调整它时，要同时看：
    /// - UI 是否能在批次边界看到完整推进；
    /// - History 写盘是否仍然按预期合批。</remarks>
    public static async Task<(int SuccessCount, int FailureCount)> RunAsync<TItem>(
        IReadOnlyList<TItem> items,
        int maxParallelism,
        int batchSize,
        Func<TItem, CancellationToken, Task<bool>> worker,
        CancellationToken cancellationToken = default) {
        // An empty list returns (0, 0) without calling worker.
        if (items.Count == 0) {
            return (0, 0);
        }

        // Zero or negative values become 1, so at least one loop runs and no slice is empty.
        maxParallelism = Math.Max(1, maxParallelism);
        batchSize = Math.Max(1, batchSize);

        var successCount = 0;
        var failureCount = 0;
        var offset = 0;

        while (offset < items.Count) {
            cancellationToken.ThrowIfCancellationRequested();

            var remainingCount = items.Count - offset;
            var count = Math.Min(batchSize, remainingCount);

            // Each slice gets a fresh counter starting at -1, so each index from 0 to count-1 is
            // handed to exactly one loop. For example, 10 items with batchSize 4 give slices of 4,
            // 4 and 2.
            var nextIndex = -1;
            await Task.WhenAll(Enumerable.Range(0, maxParallelism).Select(async _ => {
                while (true) {
                    cancellationToken.ThrowIfCancellationRequested();

                    var currentIndex = Interlocked.Increment(ref nextIndex);
                    if (currentIndex >= count) {
                        break;
                    }

                    var item = items[offset + currentIndex];
                    // An exception from worker is not counted as a failure; it comes out of
                    // Task.WhenAll and ends the run.
                    var success = await worker(item, cancellationToken).ConfigureAwait(false);
                    if (success) {
                        Interlocked.Increment(ref successCount);
                        continue;
                    }

                    Interlocked.Increment(ref failureCount);
                }
            })).ConfigureAwait(false);

            // Adding batchSize is exact for full slices and passes the end after the short last
            // one, which ends the loop.
            offset += batchSize;
        }

        return (successCount, failureCount);
    }
}
