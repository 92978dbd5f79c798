namespace ED2K_Hash_Tool.Features.Core;

/// <summary>
/// 用于把成功历史记录按批次异步落盘的写入器。
/// 典型场景：数百上千文件计算时，避免每条记录都单独打开并提交一次 SQLite。
/// 额外行为：在计算批次边界强制 flush，并按时间间隔补尾数据，减少长批次下读取残留。
/// </summary>
/// <remarks>
/// 在计算界面关闭时，这个类是“最终落盘语义”的唯一收口点。
///
/// 调整 flush 时机、时间窗口或批次边界时，先确认是否仍然保证：
/// 1. 计算过程中的记录读取不会长期停留在残留状态；
/// 2. 批次完成时不会因为延迟刷盘而让数据残留。</remarks>
public sealed class BatchedHistoryWriter : IDisposable {
    private const int BackgroundFlushIntervalMs = 500;
    private readonly HistoryRepository _repository;
    private readonly Func<CancellationToken, Task>? _postFlushAction;
    private readonly int _batchSize;
    private readonly Task _backgroundWorkerTask;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly SemaphoreSlim _backgroundSignal = new(0);
    private readonly CancellationTokenSource _backgroundWorkerCancellationTokenSource = new();
    private List<HistoryRecordWriteItem> _buffer;

    public BatchedHistoryWriter(HistoryRepository repository, int batchSize, Func<CancellationToken, Task>? postFlushAction = null) {
        _repository = repository;
        _postFlushAction = postFlushAction;
        // A batch size of zero or less is raised to 1, so then every enqueue signals the worker.
        _batchSize = Math.Max(1, batchSize);
        _buffer = new List<HistoryRecordWriteItem>(_batchSize);
        // The worker runs until the writer is disposed. It is the only caller that flushes
        // without the post-flush action.
        _backgroundWorkerTask = Task.Run(ProcessBackgroundFlushLoopAsync);
    }

    /// <summary>
    /// 当前写入器的批次大小。
    /// </summary>
    public int BatchSize => _batchSize;

    /// <summary>
    /// 把一条历史记录写入缓冲区。
    /// 当缓冲区达到批次大小时，后台工作线程会尽快把它刷到数据库。
    /// </summary>
    /// <param name="item">要写入的历史记录。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <remarks>
    /// 这个方法只是把记录放进缓冲区，不会立刻触发数据库落盘。
    ///
    /// 当缓冲区达到 <see cref="_batchSize"/> 时，只是先唤醒后台工作线程，
    /// 真正的写盘动作仍然由后台 worker 和 <see cref="FlushAsync"/> 收口。</remarks>
    public Task EnqueueAsync(HistoryRecordWriteItem item, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();

        var shouldSignalBackgroundWorker = false;
        lock (_sync) {
            _buffer.Add(item);
            // Every enqueue past the threshold signals again. The semaphore has no maximum, so
            // extra signals only make the worker run empty flushes that return at once.
            if (_buffer.Count >= _batchSize) {
                shouldSignalBackgroundWorker = true;
            }
        }

        if (shouldSignalBackgroundWorker) {
            _backgroundSignal.Release();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 立即把当前缓冲区刷入数据库。
    ///
    /// 这个方法必须保持幂等：
    /// - 计算批次完成时会调用；
    /// - 计算界面关闭时也会再次调用。
    /// </summary>
    /// <remarks>
    /// 这里会同时处理两类内容：
    /// 1. 当前缓冲区里尚未落盘的真实历史记录；
    /// 2. 调用方额外注册的 post-flush action，例如读取进程/记录的补查。
    ///
    /// 也就是说，调整这里的收口时机时，要同时考虑“数据一致性”和“读取时序”两个层面。</remarks>
    public async Task FlushAsync(CancellationToken cancellationToken = default) {
        await FlushPendingBufferAsync(cancellationToken, runPostFlushAction: true).ConfigureAwait(false);
    }

    /// <summary>
    /// 停止后台 worker；缓冲区里剩下的记录由 worker 写入后再退出。
    /// </summary>
    public void Dispose() {
        _backgroundWorkerCancellationTokenSource.Cancel();
    }

    public void Clear() {
        lock (_sync) {
            _buffer.Clear();
        }

        // Drains signals left over from the cleared records, so the worker does not wake for data
        // that is gone.
        while (_backgroundSignal.Wait(0)) {
        }
    }

    private async Task ProcessBackgroundFlushLoopAsync() {
        try {
            while (!_backgroundWorkerCancellationTokenSource.IsCancellationRequested) {
                // Returns on a signal or after 500 ms, and the flush runs either way. A partial
                // batch therefore waits about half a second at most before it is written.
                await _backgroundSignal.WaitAsync(BackgroundFlushIntervalMs, _backgroundWorkerCancellationTokenSource.Token)
                    .ConfigureAwait(false);
                try {
                    await FlushPendingBufferAsync(
                        _backgroundWorkerCancellationTokenSource.Token,
                        runPostFlushAction: false).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException) {
                    // A failed write stays buffered for the next flush, and the loop goes on.
                }
            }
        }
        catch (OperationCanceledException) {
        }

        // Records still buffered when the writer is disposed are written before the worker ends.
        await FlushPendingBufferAsync(CancellationToken.None, runPostFlushAction: false).ConfigureAwait(false);
    }

    private async Task FlushPendingBufferAsync(CancellationToken cancellationToken, bool runPostFlushAction) {
        // 后台批量线程和 FlushAsync 都会进入这里。
        // 这里用写入门闸把“取出缓冲区 + 最终提交”串行化，避免两个调用同时复用底层连接，
        // 也让缓冲区为空的 FlushAsync 等到 worker 已取走的批次提交后才返回。
        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            List<HistoryRecordWriteItem>? batch = null;
            lock (_sync) {
                if (_buffer.Count > 0) {
                    // The filled list is handed off and replaced under the lock, so enqueues can
                    // continue while the database write runs outside it. If enqueues outpaced the
                    // worker, e.g. 80 items with batch size 50, the new list starts with capacity 80.
                    batch = _buffer;
                    _buffer = new List<HistoryRecordWriteItem>(Math.Max(_batchSize, batch.Count));
                }
            }

            if (batch is not null) {
                await FlushBatchAsync(batch, cancellationToken, runPostFlushAction).ConfigureAwait(false);
                return;
            }

            // With nothing buffered the post-flush action still runs, so FlushAsync still does its
            // follow-up when the worker has already written everything.
            if (runPostFlushAction && _postFlushAction is not null) {
                await _postFlushAction(cancellationToken).ConfigureAwait(false);
            }
        }
        finally {
            _flushGate.Release();
        }
    }

    private async Task FlushBatchAsync(
        IReadOnlyList<HistoryRecordWriteItem> batch,
        CancellationToken cancellationToken,
        bool runPostFlushAction) {
        if (batch.Count == 0) {
            return;
        }

        // Called under the flush gate. A failed write puts the batch back in front of newer
        // records, so the next flush writes it again instead of losing it.
        try {
            await _repository.AddRecordsAsync(batch, cancellationToken).ConfigureAwait(false);
        }
        catch {
            lock (_sync) {
                _buffer.InsertRange(0, batch);
            }

            throw;
        }

        if (runPostFlushAction && _postFlushAction is not null) {
            await _postFlushAction(cancellationToken).ConfigureAwait(false);
        }
    }
}
