/*
 * Combines per-file hashing progress into one overall fraction and state, and passes snapshots of
 * it to SnapshotChanged subscribers. BeginSession and RegisterPendingFile add files to the total.
 * ReportFileProgress and CompleteFileProgress advance the processed count, while SetPaused,
 * failures and Clear change the state. The counters are guarded by _sync. Publishing is limited to
 * one update per 120 ms unless forced, and it raises the event outside the lock on the calling
 * thread.
 */
namespace ED2KHashTool.WpfApp.Features.Windowing;

public sealed class TaskbarProgressTracker
{
    /// <summary>
    /// Non-forced publishes that come sooner than this many milliseconds after the previous one are
    /// dropped, not delayed.
    /// </summary>
    private const int MinUiUpdateIntervalMs = 120;

    private readonly object _sync = new();
    /// <summary>
    /// Keys compare case-insensitively, so paths that differ only in case count as one file; each
    /// value is the number of bytes processed so far for that file.
    /// </summary>
    private Dictionary<string, long> _fileProgressBytes = new(StringComparer.OrdinalIgnoreCase);
    private long _totalBytes;
    private long _processedBytes;
    private bool _hasFailure;
    private bool _isPaused;
    /// <summary>
    /// Holds the Environment.TickCount64 of the last publish; it is read and written with Volatile
    /// because PublishSnapshot checks it outside _sync.
    /// </summary>
    private long _lastUiUpdateAt;
    /// <summary>
    /// Set to 1 while a thread is inside PublishSnapshot, so other callers skip their publish
    /// instead of running at the same time.
    /// </summary>
    private int _refreshPending;
    private int _forcedRefreshRequested;

    public event Action<TaskbarProgressSnapshot>? SnapshotChanged;

    public TaskbarProgressSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            return BuildSnapshotLocked();
        }
    }

    public void BeginSession(IEnumerable<global::ED2KHashTool.WpfApp.Features.Queueing.HashQueueCoreItem> fileItems)
    {
        lock (_sync)
        {
            _fileProgressBytes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            _totalBytes = 0;
            _processedBytes = 0;
            _hasFailure = false;
            _isPaused = false;
            _lastUiUpdateAt = 0;

            // Files that already have a result are not counted, so the bar covers only the
            // remaining work; a zero-size file still adds 1 byte to the total.
            foreach (var item in fileItems.Where(item => !item.HasResult))
            {
                var size = Math.Max(1L, item.FileSizeBytes);
                if (!_fileProgressBytes.ContainsKey(item.FilePath))
                {
                    _fileProgressBytes[item.FilePath] = 0;
                    _totalBytes += size;
                }
            }
        }

        PublishSnapshot(force: true);
    }

    public void RegisterPendingFile(string filePath, long fileSize)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        lock (_sync)
        {
            if (_fileProgressBytes.ContainsKey(filePath))
            {
                return;
            }

            _fileProgressBytes[filePath] = 0;
            _totalBytes += Math.Max(1L, fileSize);
        }

        PublishSnapshot(force: true);
    }

    public void ReportFileProgress(string filePath, long processedBytes, long totalBytes)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        lock (_sync)
        {
            var total = Math.Max(1L, totalBytes);
            // Clamped to this call's total, e.g. reporting 500 of 400 records 400.
            var processed = Math.Clamp(processedBytes, 0L, total);

            if (!_fileProgressBytes.TryGetValue(filePath, out var currentProcessed))
            {
                _fileProgressBytes[filePath] = 0;
                _totalBytes += total;
                currentProcessed = 0;
            }

            // Progress only moves forward; a repeated or smaller report changes nothing and
            // publishes nothing.
            if (processed <= currentProcessed)
            {
                return;
            }

            _fileProgressBytes[filePath] = processed;
            // Only the increase is added, e.g. a file at 100 that is reported at 250 adds 150 to
            // the overall count.
            _processedBytes += processed - currentProcessed;
        }

        PublishSnapshot();
    }

    public void CompleteFileProgress(string filePath, long totalBytes, bool success)
    {
        // Marks the file as fully read whatever the outcome, so failed files still fill their
        // share of the bar.
        ReportFileProgress(filePath, totalBytes, totalBytes);

        if (!success)
        {
            lock (_sync)
            {
                _hasFailure = true;
            }

            PublishSnapshot(force: true);
        }
    }

    public void SetPaused(bool paused)
    {
        lock (_sync)
        {
            _isPaused = paused;
        }

        PublishSnapshot(force: true);
    }

    public void Clear()
    {
        lock (_sync)
        {
            _fileProgressBytes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            _totalBytes = 0;
            _processedBytes = 0;
            _hasFailure = false;
            _isPaused = false;
            _lastUiUpdateAt = 0;
        }
        // Clears any in-progress mark so the forced publish below is not skipped.
        Interlocked.Exchange(ref _refreshPending, 0);

        PublishSnapshot(force: true);
    }

    private TaskbarProgressSnapshot BuildSnapshotLocked()
    {
        if (_totalBytes <= 0)
        {
            return new TaskbarProgressSnapshot(TaskbarProgressDisplayState.NoProgress, 0d, hasProgress: false);
        }

        // Paused takes precedence over Error, and Error over Normal.
        var state = _isPaused
            ? TaskbarProgressDisplayState.Paused
            : _hasFailure
                ? TaskbarProgressDisplayState.Error
                : TaskbarProgressDisplayState.Normal;

        var processed = Math.Min(_processedBytes, _totalBytes);
        // Example: files of 300 and 100 bytes with 150 bytes processed give 150 / 400 = 0.375.
        var value = _totalBytes <= 0 ? 0d : processed / (double)_totalBytes;
        return new TaskbarProgressSnapshot(state, value, hasProgress: true);
    }

    private void PublishSnapshot(bool force = false)
    {
        var now = Environment.TickCount64;
        if (!force && (now - Volatile.Read(ref _lastUiUpdateAt)) < MinUiUpdateIntervalMs)
        {
            return;
        }

        // If another thread is already publishing, this call is skipped rather than queued. A
        // forced call leaves a request first, so that thread publishes once more when it is done.
        if (force)
        {
            Interlocked.Exchange(ref _forcedRefreshRequested, 1);
        }

        if (Interlocked.Exchange(ref _refreshPending, 1) == 1)
        {
            return;
        }

        TaskbarProgressSnapshot snapshot;
        lock (_sync)
        {
            // The snapshot built here answers every forced request made before this point.
            Interlocked.Exchange(ref _forcedRefreshRequested, 0);
            snapshot = BuildSnapshotLocked();
        }

        try
        {
            Volatile.Write(ref _lastUiUpdateAt, Environment.TickCount64);
            SnapshotChanged?.Invoke(snapshot);
        }
        finally
        {
            Interlocked.Exchange(ref _refreshPending, 0);
        }

        // A forced request made while the event was running is served by one more forced publish.
        if (Volatile.Read(ref _forcedRefreshRequested) == 1)
        {
            PublishSnapshot(force: true);
        }
    }
}
