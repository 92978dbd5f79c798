/*
 * Keeps a queue of files for ED2K hashing and drives both filling it and computing it, feeding a
 * WPF grid through events instead of a bound collection. An import normalizes the chosen paths,
 * and the ingress service reports candidate batches to QueueIngressBatchForUi. Those candidates
 * wait in _pendingIngressItems until a background worker appends them to _allFiles, numbering
 * their rows and updating the counters, while a dispatcher timer throttles grid redraws. A
 * calculation run reserves batches of unfinished items and hands them to
 * CalculationBatchQueueRunner. Per-row updates from the workers are deduplicated and replayed on
 * an 8 ms UI timer. _allFilesSync guards the list, the path set and the counters, and interlocked
 * flags and an import id keep the threads and any clear in order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ED2K_Hash_Tool.Features.Core;
using ED2KHashTool.WpfApp.Features.Queueing;
using ED2KHashTool.WpfApp.Features.Windowing;
using ED2KHashTool.WpfApp.Models;
using ED2KHashTool.WpfApp.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

#nullable disable
namespace ED2KHashTool.WpfApp.ViewModels.Pages;

/// <summary>
/// Represents hash calculator page view model.
/// </summary>
public sealed partial class HashCalculatorPageViewModel : ObservableObject
{
    /// <summary>
    /// Delay both calculation loops wait when no unreserved item is found but the import pipeline
    /// is still busy, so that files imported mid-run are also hashed.
    /// </summary>
    private const int DynamicCalculationPollIntervalMs = 60;
    /// <summary>
    /// Appended rows are counted in _pendingVisibleRefreshCount, and CommitQueueUiSnapshotIfNeeded
    /// resets that count once it reaches this many rows or once QueueSnapshotMinIntervalMs has
    /// passed since the last reset.
    /// </summary>
    private const int QueueSnapshotBatchSize = 2048;
    private const int QueueSnapshotMinIntervalMs = 250;
    private readonly FilePickerService _filePickerService = new();
    private readonly HashQueueIngressService _queueIngressService = new();
    private readonly HashQueueCalculationService _queueCalculationService = new();
    private readonly HashCalculationSettingsProvider _settingsProvider = new();
    private readonly CalculationAutoExportService _autoExportService = new();
    private readonly HashMutationService _hashMutationService = new();
    private readonly AutoShutdownService _autoShutdownService = new();
    private readonly TaskbarProgressTracker _taskbarProgressTracker = new();
    private readonly ApplicationLogService _logService = ApplicationLogService.Instance;
    private readonly ResourceImportWorkflowService _resourceImportWorkflowService = new();
    private readonly AsyncPauseController _pauseController = new();
    private readonly ShellLaunchService _shellLaunchService = new();
    /// <summary>
    /// Taken around every read and change of _allFiles, _queuedFilePaths and _totalSizeBytes, and
    /// around the counter updates in TrackQueueItem, AdjustTrackedCounters and
    /// RecalculateTrackedCounters, because the append worker and calculation workers run on pool
    /// threads.
    /// </summary>
    private readonly object _allFilesSync = new();
    /// <summary>
    /// Not readonly: ClearPendingIngressItems swaps in a new queue, and the append worker compares
    /// queue identity to drop batches taken before the swap.
    /// </summary>
    private ConcurrentQueue<HashQueueCoreItem> _pendingIngressItems = new();
    /// <summary>
    /// Row indexes waiting for a grid refresh; the matching key set keeps each row in the queue at
    /// most once until a flush tick removes it.
    /// </summary>
    private ConcurrentQueue<int> _pendingCalculationRowUpdates = new();
    private ConcurrentDictionary<int, byte> _pendingCalculationRowIndexSet = new();
    /// <summary>
    /// Grid row order; each item's RowIndex equals its position here, set on append and renumbered
    /// after a removal.
    /// </summary>
    private readonly List<HashQueueCoreItem> _allFiles = [];
    /// <summary>
    /// Case-insensitive set of every queued path; a snapshot of it goes to the ingress service with
    /// each import.
    /// </summary>
    private readonly HashSet<string> _queuedFilePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Mirrors the paths in SelectedFiles and exists only so SetSelectedQueueRows can tell whether
    /// a new selection differs from the current one.
    /// </summary>
    private readonly HashSet<string> _selectedFilePaths = new(StringComparer.OrdinalIgnoreCase);
    private DispatcherTimer? _ingressUiFlushTimer;
    private DispatcherTimer? _calculationUiFlushTimer;
    private CancellationTokenSource? _ingressCancellationTokenSource;
    private CancellationTokenSource? _calculationCancellationTokenSource;
    private long _totalSizeBytes;
    private int _runningCount;
    private int _completedCount;
    private int _resultCount;
    private int _exportableCount;
    /// <summary>
    /// Defaults; each AddPathsAsync replaces both from settings, clamped to at least 1.
    /// </summary>
    private int _ingressUiRowsPerTick = 24;
    private int _ingressUiFlushIntervalMs = 15;
    /// <summary>
    /// While false, both flush timers stop on their next tick and ingress flush requests are
    /// dropped.
    /// </summary>
    private bool _isPageActive = true;
    /// <summary>
    /// Increased by each import and by ClearFiles; an import whose id no longer matches when it
    /// finishes leaves the completion summary alone.
    /// </summary>
    private long _activeIngressOperationId;
    /// <summary>
    /// Number of AddPathsAsync calls still awaiting the ingress service; one of the three signals
    /// that make IsImporting true.
    /// </summary>
    private int _activeIngressOperationCount;
    /// <summary>
    /// 0 or 1; lets a pool thread post at most one InvokeAsync for the ingress timer until the UI
    /// thread runs EnsureIngressUiFlushRunning and resets it.
    /// </summary>
    private int _ingressUiSchedulePending;
    /// <summary>
    /// 1 while the append worker task runs; set with Interlocked.Exchange so only one worker exists
    /// at a time.
    /// </summary>
    private int _ingressAppendWorkerRunning;
    /// <summary>
    /// Items enqueued into _pendingIngressItems and not yet dequeued by the worker or by
    /// ClearPendingIngressItems.
    /// </summary>
    private int _pendingIngressItemCount;
    /// <summary>
    /// Same one-post guard as _ingressUiSchedulePending, for the calculation timer.
    /// </summary>
    private int _calculationUiFlushSchedulePending;
    /// <summary>
    /// 1 when the next calculation flush tick must refresh the summary and command states; read and
    /// reset atomically by that tick.
    /// </summary>
    private int _pendingCalculationMetricsRefresh;

    /// <summary>
    /// Rows appended since the last snapshot commit; when it reaches 4096 the append worker waits,
    /// which throttles imports to the pace of the UI timer.
    /// </summary>
    private int _pendingVisibleRefreshCount;
    private long _lastQueueSnapshotAtTick;
    /// <summary>
    /// Completion message of the latest import, held back until IsImporting turns false so it is
    /// not shown while rows are still being appended.
    /// </summary>
    private string? _pendingIngressCompletionSummary;
    private bool _shouldLogPendingIngressCompletionSummary;

    /// <summary>
    /// Asks the view to redraw the whole grid, such as after appends, removals, resets or a clear.
    /// </summary>
    public event Action? QueueGridInvalidated;

    /// <summary>
    /// Carries the row indexes changed by calculation updates, so only those rows are redrawn.
    /// </summary>
    public event Action<IReadOnlyList<int>>? QueueRowsInvalidated;

    public event Action? QueueSelectionInvalidated;

    public event Action<TaskbarProgressSnapshot>? TaskbarProgressChanged;

    public HashCalculatorPageViewModel()
    {
        // Forwards every tracker snapshot to subscribers of TaskbarProgressChanged.
        _taskbarProgressTracker.SnapshotChanged += snapshot => TaskbarProgressChanged?.Invoke(snapshot);
        UpdateSummary();
    }

    public int QueueRowCount => FileCount;

    /// <summary>
    /// Within this class it is replaced only by SetSelectedQueueRows and emptied by ClearFiles and
    /// RemoveSelectedQueueItems.
    /// </summary>
    public List<HashQueueCoreItem> SelectedFiles { get; } = [];

    /// <summary>
    /// Hiding the page stops both timers and resets the post guards; showing it again redraws the
    /// grid and selection fully, because row-level invalidations were skipped while hidden.
    /// </summary>
    public void SetPageActive(bool isActive)
    {
        // A repeated call with the same value raises no events and touches no timer.
        if (_isPageActive == isActive)
        {
            return;
        }

        _isPageActive = isActive;

        if (!_isPageActive)
        {
            _ingressUiFlushTimer?.Stop();
            _calculationUiFlushTimer?.Stop();
            Interlocked.Exchange(ref _ingressUiSchedulePending, 0);
            Interlocked.Exchange(ref _calculationUiFlushSchedulePending, 0);
            return;
        }

        NotifyQueueGridInvalidated();
        NotifyQueueSelectionInvalidated();
        NotifyStateChanged();

        // Only the timers that still have work are restarted. An import that ended while the page
        // was hidden had its flush requests dropped, so its state and summary are settled here.
        if (IsImporting)
        {
            HandleIngressPipelineProgressChanged();
        }
        else
        {
            EnsureIngressUiFlushRunningIfNeeded();
        }

        // Row updates queued by workers while the page was hidden are still pending, so the
        // calculation timer is restarted to deliver them.
        if (!_pendingCalculationRowUpdates.IsEmpty)
        {
            EnsureCalculationUiFlushRunning();
        }
    }

    /// <summary>
    /// Read under the lock because the append worker adds rows from a pool thread.
    /// </summary>
    public int FileCount
    {
        get
        {
            lock (_allFilesSync)
            {
                return _allFiles.Count;
            }
        }
    }

    /// <summary>
    /// Counters are read without the lock; they are kept by TrackQueueItem, AdjustTrackedCounters
    /// and RecalculateTrackedCounters.
    /// </summary>
    public int RunningCount => _runningCount;

    public int CompletedCount => _completedCount;

    /// <summary>
    /// Counts running and failed items too, since neither has a result: 10 files with 4 completed
    /// give 6.
    /// </summary>
    public int PendingCount => FileCount - CompletedCount;

    public bool HasFiles => FileCount > 0;

    [ObservableProperty]
    private string _queueSummary = string.Empty;

    public string TotalSizeText
    {
        get
        {
            lock (_allFilesSync)
            {
                return FileSizeFormatter.ToHumanReadable(_totalSizeBytes);
            }
        }
    }

    /// <summary>
    /// Three titles: importing wins over ready, and ready needs at least one file.
    /// </summary>
    public string QueueStateTitle => IsImporting
        ? "正在载入"
        : HasFiles
            ? "队列已就绪"
            : "等待添加文件";

    /// <summary>
    /// Four descriptions chosen first by whether files exist and then by whether an import is
    /// running; the two with files embed FileCount and TotalSizeText.
    /// </summary>
    public string QueueStateDescription => !HasFiles
        ? IsImporting
            ? "正在后台扫描拖入内容，发现的文件会分批加入队列。"
            : "直接把文件或文件夹拖到下面的队列区域，或者点击“添加文件”手动加入。"
        : IsImporting
            ? $"正在后台载入更多文件，当前队列共 {FileCount} 个文件，总大小 {TotalSizeText}。"
            : $"当前队列共 {FileCount} 个文件，总大小 {TotalSizeText}，也可以继续直接拖入更多文件。";

    public Visibility EmptyStateVisibility => HasFiles ? Visibility.Collapsed : Visibility.Visible;

    public Visibility QueueVisibility => HasFiles ? Visibility.Visible : Visibility.Collapsed;

    [ObservableProperty]
    private bool _isCalculating;

    /// <summary>
    /// False once every queued item has a result, even if files remain in the queue.
    /// </summary>
    public bool CanStartCalculation => !IsCalculating && PendingCount > 0;

    public bool CanAddFiles => !IsCalculating && !IsImporting;

    /// <summary>
    /// True during an import with an empty queue, so the clear command can still cancel that
    /// import.
    /// </summary>
    public bool CanClearFiles => !IsCalculating && (FileCount > 0 || IsImporting);

    /// <summary>
    /// Both copy and export checks read tracked counters rather than scanning the queue.
    /// </summary>
    public bool CanCopyResults => _resultCount > 0;

    public bool CanExportResults => _exportableCount > 0;

    public bool CanModifyHash => !IsCalculating && SelectedFiles.Count > 0;

    public bool CanRestoreHash => !IsCalculating && SelectedFiles.Count > 0;

    public bool CanRecalculateSelectedQueueItems => !IsCalculating && SelectedFiles.Count > 0;

    public bool CanRemoveSelectedQueueItems => !IsCalculating && SelectedFiles.Count > 0;

    /// <summary>
    /// The selection-based checks below scan SelectedFiles on each evaluation;
    /// CanOpenSelectedQueueFiles also calls File.Exists for each selected item until one exists.
    /// </summary>
    public bool CanCopySelectedQueueResults => SelectedFiles.Any(item => item.HasResult);

    public bool CanOpenSelectedQueueFiles => SelectedFiles.Any(item => File.Exists(item.FilePath));

    public bool CanOpenSelectedQueueFolders => SelectedFiles.Count > 0;

    public bool CanAddSelectedQueueResultsToResourceLibrary => SelectedFiles.Any(item => item.HasResult);

    [ObservableProperty]
    private bool _isCalculationPaused;

    [ObservableProperty]
    private bool _isCancellationRequested;

    public bool CanPauseCalculation => IsCalculating;

    public bool CanCancelCalculation => IsCalculating && !IsCancellationRequested;

    public string PauseCalculationButtonText => IsCalculationPaused ? "继续计算" : "暂停计算";

    [ObservableProperty]
    private bool _isImporting;

    partial void OnIsCalculatingChanged(bool value)
    {
        NotifyStateChanged();
    }

    partial void OnIsCalculationPausedChanged(bool value)
    {
        OnPropertyChanged(nameof(PauseCalculationButtonText));
        NotifyStateChanged();
    }

    partial void OnIsCancellationRequestedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancelCalculation));
        NotifyStateChanged();
    }

    partial void OnIsImportingChanged(bool value)
    {
        NotifyStateChanged();
    }

    /// <summary>
    /// Executes the method.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddFiles))]
    private async Task AddFilesAsync()
    {
        // The picked paths go unfiltered to AddPathsAsync, which does the validation.
        IEnumerable<string> pickedPaths = _filePickerService.PickFiles();
        await AddPathsAsync(pickedPaths);
    }

    /// <summary>
    /// Adds the files to the current queue.
    /// </summary>
    public Task AddFiles(IEnumerable<string> filePaths)
    {
        return AddPathsAsync(filePaths);
    }

    /// <summary>
    /// Adds the paths to the current queue.
    /// </summary>
    public async Task AddPathsAsync(IEnumerable<string> inputPaths)
    {
        // A request during a calculation or an import is ignored without a message.
        if (IsCalculating || IsImporting)
        {
            return;
        }

        // Settings are reloaded on each import, and the flush pacing values are clamped to at
        // least 1.
        HashCalculationSettingsSnapshot settings = _settingsProvider.Load();
        _ingressUiRowsPerTick = Math.Max(1, settings.IngressUiRowsPerTick);
        _ingressUiFlushIntervalMs = Math.Max(1, settings.IngressUiFlushIntervalMs);
        // Runs on the thread pool because the File and Directory checks touch the disk; for
        // example " a.bin", "A.BIN" and "" collapse to one "a.bin" when that file exists.
        string[] normalizedInputPaths = await Task.Run(() => inputPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Where(path => File.Exists(path) || Directory.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray());

        if (normalizedInputPaths.Length == 0)
        {
            return;
        }

        // Takes a new id before cancelling any earlier token source, so a cancelled predecessor
        // sees itself as stale.
        long ingressOperationId = Interlocked.Increment(ref _activeIngressOperationId);
        _ingressCancellationTokenSource?.Cancel();
        _ingressCancellationTokenSource?.Dispose();
        _ingressCancellationTokenSource = new CancellationTokenSource();
        // The operation count rises before the timer starts and UpdateIngressPipelineState runs,
        // so IsImporting turns true at once.
        Interlocked.Increment(ref _activeIngressOperationCount);
        EnsureIngressUiFlushRunning();
        UpdateIngressPipelineState();
        _pendingIngressCompletionSummary = null;
        _shouldLogPendingIngressCompletionSummary = false;
        QueueSummary = "正在后台载入文件，发现的文件会分批加入队列。";
        NotifyStateChanged();
        try
        {
            // The callback receives batches while the scan is still running and may be called from
            // other threads; QueueIngressBatchForUi handles both cases.
            FileIngressSummary ingressSummary = await _queueIngressService.EnqueueAsync(
                normalizedInputPaths,
                GetQueuedFilePathSnapshot(),
                settings,
                QueueIngressBatchForUi,
                _ingressCancellationTokenSource.Token);

            // ClearFiles or a newer import changed the id, so this result is dropped.
            if (ingressOperationId != Interlocked.Read(ref _activeIngressOperationId))
            {
                return;
            }

            // Stored rather than shown, because the worker may still be appending rows;
            // TryApplyPendingIngressCompletionSummary shows it once the pipeline is idle.
            _pendingIngressCompletionSummary = BuildImportSummary(
                ingressSummary.AddedCount,
                ingressSummary.FilteredCount,
                ingressSummary.DuplicateCount,
                ingressSummary.InvalidCount);
            _shouldLogPendingIngressCompletionSummary = true;
        }
        catch (OperationCanceledException)
        {
            if (ingressOperationId != Interlocked.Read(ref _activeIngressOperationId))
            {
                return;
            }

            // A cancelled import shows its message but does not log it.
            _pendingIngressCompletionSummary = "文件载入已取消。";
            _shouldLogPendingIngressCompletionSummary = false;
        }
        catch (Exception exception)
        {
            if (ingressOperationId != Interlocked.Read(ref _activeIngressOperationId))
            {
                return;
            }

            // The failure is logged here as an error, so the flag stays false to avoid logging it
            // again when shown.
            _pendingIngressCompletionSummary = $"文件载入失败: {exception.Message}";
            _shouldLogPendingIngressCompletionSummary = false;
            _logService.Append("错误", _pendingIngressCompletionSummary);
        }
        finally
        {
            // The count drops on every outcome, so IsImporting can turn false even after a failure
            // or a stale finish.
            Interlocked.Decrement(ref _activeIngressOperationCount);
            // Only the import that still owns the current id disposes the token source; ClearFiles
            // has already released it otherwise.
            if (ingressOperationId == Interlocked.Read(ref _activeIngressOperationId))
            {
                _ingressCancellationTokenSource?.Dispose();
                _ingressCancellationTokenSource = null;
            }

            // Posted to the dispatcher so the pipeline state and any held summary are settled on
            // the UI thread after this continuation.
            _ = Application.Current.Dispatcher.InvokeAsync(HandleIngressPipelineProgressChanged);
        }
    }

    /// <summary>
    /// Executes the method.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearFiles))]
    private void ClearFiles()
    {
        // Cancel and bump the id first, so an import still in flight treats its completion as
        // stale. Then drop everything queued for append. The operation count and the worker flag
        // are left to the import's finally and the worker's own exit, which still run.
        _ingressCancellationTokenSource?.Cancel();
        // The import's own finally then skips disposal, because the id no longer matches.
        _ingressCancellationTokenSource?.Dispose();
        _ingressCancellationTokenSource = null;
        Interlocked.Increment(ref _activeIngressOperationId);
        _ingressUiFlushTimer?.Stop();
        _ingressUiSchedulePending = 0;
        ClearPendingIngressItems();
        _pendingVisibleRefreshCount = 0;
        // Zero makes the next commit meet its time threshold at once.
        _lastQueueSnapshotAtTick = 0;
        _pendingIngressCompletionSummary = null;
        _shouldLogPendingIngressCompletionSummary = false;
        // Forced false now; the import's finally and the worker's exit recompute it later from the
        // real counters.
        IsImporting = false;
        // Row updates from an earlier calculation would refer to rows that no longer exist.
        ClearPendingCalculationUiUpdates();

        // Each item is untracked before the list is emptied, so the counters and the path set drop
        // back to zero under the same lock.
        lock (_allFilesSync)
        {
            foreach (HashQueueCoreItem item in _allFiles)
            {
                UntrackQueueItem(item);
            }

            _allFiles.Clear();
        }

        SelectedFiles.Clear();
        _selectedFilePaths.Clear();
        NotifyQueueSelectionInvalidated();
        NotifyQueueGridInvalidated();
        UpdateSummary();
    }

    /// <summary>
    /// Executes the method.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyResults))]
    private void CopyAllResults()
    {
        // Taken from a snapshot so the list lock is not held while the clipboard text is built.
        string[] links = GetAllFilesSnapshot()
            .Where(item => item.HasResult)
            .Select(item => item.Ed2kLink)
            .ToArray();

        if (links.Length == 0)
        {
            return;
        }

        System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, links));
        QueueSummary = $"已复制 {links.Length} 条 ED2K 链接。";
        _logService.Append("信息", QueueSummary);
        ED2KHashTool.WpfApp.Services.AppSnackbarService.Instance.ShowSuccess("复制完成", QueueSummary);
        NotifyStateChanged();
    }

    /// <summary>
    /// Executes the method.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportResults))]
    private void ExportResults()
    {
        // The export service gets the whole queue; a cancelled export returns without changing the
        // summary or the log.
        HashCalculationSettingsSnapshot settings = _settingsProvider.Load();
        AutoExportResult exportResult = _autoExportService.TryManualExport(GetAllFilesSnapshot(), settings);
        if (exportResult.Cancelled)
        {
            return;
        }

        // A finished export with no message still yields a fixed summary text.
        QueueSummary = string.IsNullOrWhiteSpace(exportResult.Message)
            ? "导出操作已结束。"
            : exportResult.Message;

        if (!string.IsNullOrWhiteSpace(QueueSummary))
        {
            _logService.AppendSystem(QueueSummary);
        }

        NotifyStateChanged();
    }

    /// <summary>
    /// Executes the method.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifyHash))]
    private void ModifyHash()
    {
        // The marker's byte value and length come from the settings loaded for this call.
        HashCalculationSettingsSnapshot settings = _settingsProvider.Load();
        // Copied so the loop runs over a fixed set of items.
        HashQueueCoreItem[] items = SelectedFiles.ToArray();
        int successCount = 0;
        int failureCount = 0;

        foreach (HashQueueCoreItem item in items)
        {
            try
            {
                _hashMutationService.AppendMarker(item.FilePath, settings.HashPayloadByte, settings.HashPayloadLength);
                // The file's content has changed, so its result is cleared and its size and write
                // time are re-read from disk.
                item.ResetForRecalculation("已修改");
                RefreshFileState(item);
                successCount++;
            }
            catch
            {
                // Any exception from the mutation, the reset or the disk read counts as a failure
                // and the loop goes on with the next item.
                failureCount++;
            }
        }

        // Recomputed from scratch because resets clear results and change the exportable state of
        // items.
        RecalculateTrackedCounters();
        NotifyQueueGridInvalidated();
        QueueSummary = BuildHashMutationSummary("修改 HASH", successCount, failureCount);
        _logService.AppendSystem(QueueSummary);
        NotifyStateChanged();
    }

    /// <summary>
    /// Executes the method.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRestoreHash))]
    private void RestoreHash()
    {
        HashQueueCoreItem[] items = SelectedFiles.ToArray();
        int successCount = 0;
        int failureCount = 0;

        foreach (HashQueueCoreItem item in items)
        {
            try
            {
                // A false return counts as a failure in the same way as an exception.
                if (_hashMutationService.TryRestoreMarker(item.FilePath, out _))
                {
                    item.ResetForRecalculation("已还原");
                    RefreshFileState(item);
                    successCount++;
                }
                else
                {
                    failureCount++;
                }
            }
            catch
            {
                failureCount++;
            }
        }

        RecalculateTrackedCounters();
        NotifyQueueGridInvalidated();
        QueueSummary = BuildHashMutationSummary("还原 HASH", successCount, failureCount);
        _logService.AppendSystem(QueueSummary);
        NotifyStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanPauseCalculation))]
    private void TogglePauseCalculation()
    {
        if (!IsCalculating)
        {
            return;
        }

        // Pausing and resuming change the pause controller, the flag and the taskbar state
        // together so the three stay in step.
        if (IsCalculationPaused)
        {
            _pauseController.Resume();
            IsCalculationPaused = false;
            _taskbarProgressTracker.SetPaused(false);
            QueueSummary = "已继续计算。";
            _logService.Append("信息", QueueSummary);
        }
        else
        {
            _pauseController.Pause();
            IsCalculationPaused = true;
            _taskbarProgressTracker.SetPaused(true);
            QueueSummary = "计算已暂停，当前任务会在安全节点等待继续。";
            _logService.Append("信息", QueueSummary);
        }

        NotifyStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanCancelCalculation))]
    private void CancelCalculation()
    {
        // Also guards against a second cancel while the first is still winding down.
        if (!IsCalculating || IsCancellationRequested || _calculationCancellationTokenSource is null)
        {
            return;
        }

        // The controller is resumed before cancelling, so work blocked in WaitIfPausedAsync can go
        // on and reach a cancellation check instead of staying parked.
        IsCancellationRequested = true;
        _pauseController.Resume();
        IsCalculationPaused = false;
        _taskbarProgressTracker.SetPaused(false);
        _calculationCancellationTokenSource.Cancel();

        QueueSummary = "正在取消计算，当前任务会在安全节点结束。";
        _logService.Append("信息", QueueSummary);
        NotifyStateChanged();
    }
    /// <summary>
    /// Executes the method.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartCalculation))]
    private async Task StartCalculationAsync()
    {
        // Passes no selected set, so the dynamic predicate accepts every item and the smart loop
        // takes any pending item; the pending count in the log text is read before the run starts.
        await StartCalculationCoreAsync(
            $"开始计算，当前待处理 {PendingCount} 个文件。",
            IsSmartCalculationMode,
            async (settings, historySession, cancellationToken, pathSet) => await CalculateSmartModeAsync(GetSmartModeSmallFileThresholdBytes(settings), settings, historySession, cancellationToken, pathSet),
            async (settings, historySession, cancellationToken, pathSet) => await CalculateDynamicModeAsync(
                GetDynamicModeParallelism(settings),
                settings,
                historySession,
                pathSet is null ? _ => true : item => pathSet.Contains(item.FilePath),
                cancellationToken),
            null);
    }

    /// <summary>
    /// Shared by full and selected runs: prepares state, runs smart or dynamic mode, flushes
    /// history, then auto-exports and applies the auto-shutdown rule; on cancellation queued and
    /// running items are marked cancelled, and the finally block resets every flag.
    /// </summary>
    private async Task StartCalculationCoreAsync(
        string startLogMessage,
        Func<HashCalculationSettingsSnapshot, bool> useSmartMode,
        Func<HashCalculationSettingsSnapshot, CalculationHistorySession, CancellationToken, HashSet<string>?, Task<(int SuccessCount, int FailureCount)>> runSmartMode,
        Func<HashCalculationSettingsSnapshot, CalculationHistorySession, CancellationToken, HashSet<string>?, Task<(int SuccessCount, int FailureCount)>> runDynamicMode,
        HashSet<string>? selectedPathSet)
    {
        HashCalculationSettingsSnapshot settings = _settingsProvider.Load();
        // The session is disposed when the run ends, which stops its history writer's worker.
        using var historySession = new CalculationHistorySession(settings);
        // Row updates from a previous run are discarded before the new token source is created.
        ClearPendingCalculationUiUpdates();
        // A fresh token source per run; the previous one was disposed in the last run's finally.
        _calculationCancellationTokenSource = new CancellationTokenSource();
        _pauseController.Resume();
        // The tracker starts with the current queue; files appended during the run are registered
        // later by the append worker.
        _taskbarProgressTracker.BeginSession(GetAllFilesSnapshot());
        IsCalculating = true;
        IsCalculationPaused = false;
        IsCancellationRequested = false;
        _logService.Append("信息", startLogMessage);
        NotifyStateChanged();

        int successCount = 0;
        int failureCount = 0;
        try
        {
            // The mode is chosen once per run from the settings loaded above.
            if (useSmartMode(settings))
            {
                (successCount, failureCount) = await runSmartMode(
                    settings,
                    historySession,
                    _calculationCancellationTokenSource.Token,
                    selectedPathSet);
            }
            else
            {
                (successCount, failureCount) = await runDynamicMode(
                    settings,
                    historySession,
                    _calculationCancellationTokenSource.Token,
                    selectedPathSet);
            }

            // A cancel during this flush also ends in the OperationCanceledException handler.
            await historySession.FlushAsync(_calculationCancellationTokenSource.Token);

            // Auto export runs only after history is flushed, and it sees the final item states.
            AutoExportResult exportResult = _autoExportService.TryAutoExport(GetAllFilesSnapshot(), settings);
            // The export counts as failed only when it neither succeeded nor was cancelled and it
            // returned a message.
            AutoShutdownResult shutdownResult = await _autoShutdownService.ExecuteAsync(
                enabled: true,
                successCount,
                failureCount,
                autoExportFailed: !exportResult.Succeeded && !exportResult.Cancelled && !string.IsNullOrWhiteSpace(exportResult.Message),
                exportResult.Message,
                settings);

            QueueSummary = BuildCompletionSummary(successCount, failureCount, exportResult, shutdownResult);
            _logService.AppendSystem(QueueSummary);
        }
        catch (OperationCanceledException)
        {
            // The counts shown are those assigned before the exception; a cancel inside the
            // calculation loop leaves both at zero.
            ApplyCancellationState();
            QueueSummary = BuildCancellationSummary(successCount, failureCount);
            _logService.Append("信息", QueueSummary);
        }
        finally
        {
            FlushAllPendingCalculationUiUpdates();
            _pauseController.Resume();
            _taskbarProgressTracker.Clear();
            // Disposed before IsCalculating turns false, so a new run always creates its own
            // source.
            _calculationCancellationTokenSource?.Dispose();
            _calculationCancellationTokenSource = null;
            IsCalculationPaused = false;
            IsCancellationRequested = false;
            IsCalculating = false;
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Reserves batches in row order until none are left and the import pipeline is idle; while an
    /// import is still running it polls every 60 ms so newly appended files join the run.
    /// </summary>
    private async Task<(int SuccessCount, int FailureCount)> CalculateDynamicModeAsync(
        int maxParallelism,
        HashCalculationSettingsSnapshot settings,
        CalculationHistorySession historySession,
        Func<HashQueueCoreItem, bool> predicate,
        CancellationToken cancellationToken)
    {
        int totalSuccessCount = 0;
        int totalFailureCount = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The batch size from settings also caps how many items are reserved per pass.
            HashQueueCoreItem[] batch = TakePendingItemsForCalculation(settings.CalculationQueueBatchSize, predicate);
            if (batch.Length == 0)
            {
                if (!IsIngressPipelineBusy())
                {
                    break;
                }

                // Task.Delay throws on cancellation, which ends the run through the caller's
                // handler.
                await Task.Delay(DynamicCalculationPollIntervalMs, cancellationToken);
                continue;
            }

            (int successCount, int failureCount) = await RunCalculationBatchAsync(
                batch,
                maxParallelism,
                settings,
                historySession,
                cancellationToken);
            totalSuccessCount += successCount;
            totalFailureCount += failureCount;
        }

        return (totalSuccessCount, totalFailureCount);
    }

    /// <summary>
    /// Splits each reserved batch by size: items at or below the threshold run first with the
    /// small-file parallelism, then the rest with the large-file parallelism; with a 1000-byte
    /// threshold, sizes 500, 1000 and 1500 give small [500, 1000] and large [1500].
    /// </summary>
    private async Task<(int SuccessCount, int FailureCount)> CalculateSmartModeAsync(
        long thresholdBytes,
        HashCalculationSettingsSnapshot settings,
        CalculationHistorySession historySession,
        CancellationToken cancellationToken,
        HashSet<string>? selectedPathSet = null)
    {
        int totalSuccessCount = 0;
        int totalFailureCount = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null set means every item is eligible; otherwise only the selected paths, compared
            // case-insensitively.
            HashQueueCoreItem[] batch = selectedPathSet is null
                ? TakePendingItemsForCalculation(settings.CalculationQueueBatchSize, _ => true)
                : TakePendingItemsForCalculation(settings.CalculationQueueBatchSize, item => selectedPathSet.Contains(item.FilePath));
            if (batch.Length == 0)
            {
                if (!IsIngressPipelineBusy())
                {
                    break;
                }

                await Task.Delay(DynamicCalculationPollIntervalMs, cancellationToken);
                continue;
            }

            HashQueueCoreItem[] smallItems = batch
                .Where(item => item.FileSizeBytes <= thresholdBytes)
                .ToArray();
            HashQueueCoreItem[] largeItems = batch
                .Where(item => item.FileSizeBytes > thresholdBytes)
                .ToArray();

            if (smallItems.Length > 0)
            {
                (int successCount, int failureCount) = await RunCalculationBatchAsync(
                    smallItems,
                    GetSmallFileParallelism(settings),
                    settings,
                    historySession,
                    cancellationToken);
                totalSuccessCount += successCount;
                totalFailureCount += failureCount;
            }

            if (largeItems.Length > 0)
            {
                (int successCount, int failureCount) = await RunCalculationBatchAsync(
                    largeItems,
                    GetLargeFileParallelism(settings),
                    settings,
                    historySession,
                    cancellationToken);
                totalSuccessCount += successCount;
                totalFailureCount += failureCount;
            }
        }

        return (totalSuccessCount, totalFailureCount);
    }

    private Task<(int SuccessCount, int FailureCount)> RunCalculationBatchAsync(
        IReadOnlyList<HashQueueCoreItem> items,
        int maxParallelism,
        HashCalculationSettingsSnapshot settings,
        CalculationHistorySession historySession,
        CancellationToken cancellationToken)
    {
        // The batch size from settings is passed to the runner as well as the parallelism.
        return CalculationBatchQueueRunner.RunAsync(
            items,
            maxParallelism,
            settings.CalculationQueueBatchSize,
            (item, workerCancellationToken) => ProcessCalculationItemAsync(item, settings, historySession, workerCancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Walks the rows in order under the lock, skipping items that have a result, fail the
    /// predicate, or whose reservation fails because another batch already holds them; a maxCount
    /// of zero or less returns an empty array, and the capacity is clamped to avoid a negative
    /// value.
    /// </summary>
    private HashQueueCoreItem[] TakePendingItemsForCalculation(int maxCount, Func<HashQueueCoreItem, bool> predicate)
    {
        var selected = new List<HashQueueCoreItem>(Math.Max(1, maxCount));

        lock (_allFilesSync)
        {
            foreach (HashQueueCoreItem item in _allFiles)
            {
                if (selected.Count >= maxCount)
                {
                    break;
                }

                if (item.HasResult || !predicate(item))
                {
                    continue;
                }

                if (!item.TryReserveForCalculation())
                {
                    continue;
                }

                selected.Add(item);
            }
        }

        return [.. selected];
    }

    /// <summary>
    /// Wires one item to the calculation service; the counter, metrics and row callbacks may run on
    /// worker threads, which is why the UI-bound ones check dispatcher access themselves.
    /// </summary>
    private async Task<bool> ProcessCalculationItemAsync(
        HashQueueCoreItem item,
        HashCalculationSettingsSnapshot settings,
        CalculationHistorySession historySession,
        CancellationToken cancellationToken)
    {
        return await _queueCalculationService.CalculateSingleFileAsync(
            item,
            settings,
            historySession,
            AdjustTrackedCounters,
            QueueCalculationMetricsRefresh,
            QueueCalculationRowUpdate,
            (filePath, processed, total) => _taskbarProgressTracker.ReportFileProgress(filePath, processed, total),
            (filePath, totalBytes, success) => _taskbarProgressTracker.CompleteFileProgress(filePath, totalBytes, success),
            _pauseController.WaitIfPausedAsync,
            _logService.Append,
            cancellationToken);
    }

    /// <summary>
    /// Bounds-checked under the lock; an index outside the list gives false and a null item.
    /// </summary>
    public bool TryGetQueueItemByRowIndex(int rowIndex, out HashQueueCoreItem? item)
    {
        lock (_allFilesSync)
        {
            if (rowIndex >= 0 && rowIndex < _allFiles.Count)
            {
                item = _allFiles[rowIndex];
                return true;
            }
        }

        item = null;
        return false;
    }

    /// <summary>
    /// Unappended rows (-1) are dropped and the rest sorted without repeats: rows 5, 2, 5 and -1
    /// give [2, 5].
    /// </summary>
    public int[] GetSelectedQueueRowIndexes() => SelectedFiles
        .Select(item => item.RowIndex)
        .Where(rowIndex => rowIndex >= 0)
        .Distinct()
        .OrderBy(rowIndex => rowIndex)
        .ToArray();

    /// <summary>
    /// Resolves row indexes to items under the lock and skips indexes out of range; with 10 files,
    /// [3, 1, 3, 99] selects rows 1 and 3, and when the path set equals the current one nothing is
    /// raised.
    /// </summary>
    public void SetSelectedQueueRows(IEnumerable<int> rowIndexes)
    {
        List<HashQueueCoreItem> resolvedSelections = [];
        lock (_allFilesSync)
        {
            foreach (int rowIndex in rowIndexes.Distinct().OrderBy(index => index))
            {
                if (rowIndex >= 0 && rowIndex < _allFiles.Count)
                {
                    resolvedSelections.Add(_allFiles[rowIndex]);
                }
            }
        }

        HashSet<string> resolvedPathSet = resolvedSelections
            .Select(item => item.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (_selectedFilePaths.SetEquals(resolvedPathSet))
        {
            return;
        }

        _selectedFilePaths.Clear();
        foreach (string selectedPath in resolvedPathSet)
        {
            _selectedFilePaths.Add(selectedPath);
        }

        SelectedFiles.Clear();
        SelectedFiles.AddRange(resolvedSelections);
        NotifyQueueSelectionInvalidated();
        NotifyStateChanged();
    }

    public void RequestAddFilesFromContextMenu()
    {
        if (!CanAddFiles)
        {
            return;
        }

        // Not awaited; AddPathsAsync reports its outcome through the summary.
        _ = AddFilesAsync();
    }

    /// <summary>
    /// Removes every item whose path matches a selected path case-insensitively, then renumbers:
    /// after removing rows 1 and 3 of five, old rows 0, 2 and 4 become 0, 1 and 2.
    /// </summary>
    public void RemoveSelectedQueueItems()
    {
        if (!CanRemoveSelectedQueueItems)
        {
            return;
        }

        HashSet<string> selectedPaths = SelectedFiles
            .Select(item => item.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        lock (_allFilesSync)
        {
            _allFiles.RemoveAll(item => selectedPaths.Contains(item.FilePath));
            for (int index = 0; index < _allFiles.Count; index++)
            {
                _allFiles[index].RowIndex = index;
            }

            // The path set is rebuilt from the remaining items, so removed paths can be imported
            // again.
            _queuedFilePaths.Clear();
            foreach (HashQueueCoreItem item in _allFiles)
            {
                _queuedFilePaths.Add(item.FilePath);
            }
        }

        _selectedFilePaths.Clear();
        SelectedFiles.Clear();
        // Counters are recomputed rather than adjusted, because removed items may have been in any
        // state.
        RecalculateTrackedCounters();
        NotifyQueueSelectionInvalidated();
        NotifyQueueGridInvalidated();
        UpdateSummary();
    }

    public void CopySelectedQueueResults()
    {
        // Items without a result are skipped by the whitespace check on their link.
        string[] links = SelectedFiles
            .Select(item => item.Ed2kLink)
            .Where(link => !string.IsNullOrWhiteSpace(link))
            .ToArray();

        if (links.Length == 0)
        {
            return;
        }

        System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, links));
        QueueSummary = $"已复制 {links.Length} 条选中结果。";
        _logService.Append("信息", QueueSummary);
        ED2KHashTool.WpfApp.Services.AppSnackbarService.Instance.ShowSuccess("复制完成", QueueSummary);
        NotifyStateChanged();
    }

    public async Task RecalculateSelectedQueueItemsAsync()
    {
        if (!CanRecalculateSelectedQueueItems)
        {
            return;
        }

        // Only selected files that still exist on disk are kept, once per path.
        HashQueueCoreItem[] items = SelectedFiles
            .Where(item => File.Exists(item.FilePath))
            .DistinctBy(item => item.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (items.Length == 0)
        {
            QueueSummary = "没有可重新计算的选中项。";
            _logService.Append("信息", QueueSummary);
            NotifyStateChanged();
            return;
        }

        foreach (HashQueueCoreItem item in items)
        {
            // Each kept item returns to the waiting state, so TakePendingItemsForCalculation can
            // pick it again.
            item.ResetForRecalculation("待计算");
        }

        var selectedPathSet = items
            .Select(item => item.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        RecalculateTrackedCounters();
        NotifyQueueGridInvalidated();
        // The mode lambdas ignore their set argument and capture selectedPathSet, so only these
        // items are reserved.
        await StartCalculationCoreAsync(
            $"开始重新计算选中项，共 {items.Length} 个文件。",
            IsSmartCalculationMode,
            async (settings, historySession, cancellationToken, _) => await CalculateSmartModeAsync(
                GetSmartModeSmallFileThresholdBytes(settings),
                settings,
                historySession,
                cancellationToken,
                selectedPathSet),
            async (settings, historySession, cancellationToken, _) => await CalculateDynamicModeAsync(
                GetDynamicModeParallelism(settings),
                settings,
                historySession,
                item => selectedPathSet.Contains(item.FilePath),
                cancellationToken),
            selectedPathSet);
    }

    public async Task AddSelectedQueueResultsToResourceLibraryAsync()
    {
        string[] links = SelectedFiles
            .Select(item => item.Ed2kLink)
            .Where(link => !string.IsNullOrWhiteSpace(link))
            .ToArray();
        if (links.Length == 0)
        {
            return;
        }

        // When the workflow returns no message, the summary and the log are left unchanged.
        string? message = await _resourceImportWorkflowService.ImportLinksWithDialogAsync(
            links,
            sourceName: "计算结果",
            callerTitle: "计算页面");
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        QueueSummary = message;
        _logService.Append("信息", $"计算页面: {message}");
        NotifyStateChanged();
    }

    public void CopySelectedQueuePaths()
    {
        string[] paths = SelectedFiles
            .Select(item => item.FilePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();
        if (paths.Length == 0)
        {
            return;
        }

        System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, paths));
        QueueSummary = $"已复制 {paths.Length} 条文件路径。";
        _logService.Append("信息", QueueSummary);
        ED2KHashTool.WpfApp.Services.AppSnackbarService.Instance.ShowSuccess("复制完成", QueueSummary);
        NotifyStateChanged();
    }

    public void OpenSelectedQueueFiles()
    {
        foreach (HashQueueCoreItem item in SelectedFiles)
        {
            if (File.Exists(item.FilePath))
            {
                // The result of each open attempt is discarded; files missing on disk are skipped.
                _ = _shellLaunchService.TryOpenPath(item.FilePath);
            }
        }
    }

    public void OpenSelectedQueueFolders()
    {
        foreach (HashQueueCoreItem item in SelectedFiles)
        {
            // Folders are opened even for items whose file no longer exists.
            _ = _shellLaunchService.TryOpenContainingFolder(item.FilePath);
        }
    }

    /// <summary>
    /// Ingress callback: wraps the candidates as queue items, makes sure one append worker runs,
    /// and asks for a UI flush; an empty batch does nothing.
    /// </summary>
    private void QueueIngressBatchForUi(IReadOnlyList<FileIngressCandidate> batch)
    {
        if (batch.Count == 0)
        {
            return;
        }

        EnqueueIngressBatch(batch);
        EnsureIngressAppendWorkerRunning();
        RequestIngressUiFlush();
    }

    /// <summary>
    /// Created once and reused; Background priority lets input and rendering run before its ticks,
    /// and later interval changes are applied by EnsureIngressUiFlushRunning.
    /// </summary>
    private DispatcherTimer GetIngressUiFlushTimer()
    {
        if (_ingressUiFlushTimer is not null)
        {
            return _ingressUiFlushTimer;
        }

        _ingressUiFlushTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(_ingressUiFlushIntervalMs)
        };
        _ingressUiFlushTimer.Tick += (_, _) => FlushPendingIngressCandidates();
        return _ingressUiFlushTimer;
    }

    /// <summary>
    /// Same lazy creation for the calculation timer, with the fixed 8 ms interval.
    /// </summary>
    private DispatcherTimer GetCalculationUiFlushTimer()
    {
        if (_calculationUiFlushTimer is not null)
        {
            return _calculationUiFlushTimer;
        }

        _calculationUiFlushTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(GetCalculationUiFlushIntervalMs())
        };
        _calculationUiFlushTimer.Tick += (_, _) => FlushPendingCalculationUiUpdates();
        return _calculationUiFlushTimer;
    }

    /// <summary>
    /// Must run on the UI thread, since it uses a DispatcherTimer; the post guard is reset first so
    /// the next request from a pool thread can post again.
    /// </summary>
    private void EnsureIngressUiFlushRunning()
    {
        Interlocked.Exchange(ref _ingressUiSchedulePending, 0);
        DispatcherTimer timer = GetIngressUiFlushTimer();
        TimeSpan interval = TimeSpan.FromMilliseconds(_ingressUiFlushIntervalMs);
        if (timer.Interval != interval)
        {
            timer.Interval = interval;
        }

        if (!timer.IsEnabled)
        {
            timer.Start();
        }
    }

    /// <summary>
    /// A row reported several times before a tick, such as row 7 reported three times, is queued
    /// once because TryAdd fails while it is still in the key set.
    /// </summary>
    private void QueueCalculationRowUpdate(int rowIndex, bool metricsChanged)
    {
        if (metricsChanged)
        {
            QueueCalculationMetricsRefresh();
        }

        if (_pendingCalculationRowIndexSet.TryAdd(rowIndex, 0))
        {
            _pendingCalculationRowUpdates.Enqueue(rowIndex);
        }

        // On the UI thread the timer starts directly; from a worker at most one InvokeAsync is
        // waiting at any time.
        if (Application.Current.Dispatcher.CheckAccess())
        {
            EnsureCalculationUiFlushRunning();
            return;
        }

        if (Interlocked.Exchange(ref _calculationUiFlushSchedulePending, 1) == 0)
        {
            _ = Application.Current.Dispatcher.InvokeAsync(EnsureCalculationUiFlushRunning);
        }
    }

    /// <summary>
    /// Only sets the flag; the next calculation tick consumes it and refreshes the summary.
    /// </summary>
    private void QueueCalculationMetricsRefresh()
    {
        Interlocked.Exchange(ref _pendingCalculationMetricsRefresh, 1);

        if (Application.Current.Dispatcher.CheckAccess())
        {
            EnsureCalculationUiFlushRunning();
            return;
        }

        if (Interlocked.Exchange(ref _calculationUiFlushSchedulePending, 1) == 0)
        {
            _ = Application.Current.Dispatcher.InvokeAsync(EnsureCalculationUiFlushRunning);
        }
    }

    private void EnsureCalculationUiFlushRunning()
    {
        Interlocked.Exchange(ref _calculationUiFlushSchedulePending, 0);
        DispatcherTimer timer = GetCalculationUiFlushTimer();
        TimeSpan interval = TimeSpan.FromMilliseconds(GetCalculationUiFlushIntervalMs());
        if (timer.Interval != interval)
        {
            timer.Interval = interval;
        }

        if (!timer.IsEnabled)
        {
            timer.Start();
        }
    }

    /// <summary>
    /// Each tick redraws the grid while appended rows are pending; once nothing is queued, no
    /// import is running and the worker has stopped, it stops itself, forces a final commit and
    /// settles the import state.
    /// </summary>
    private void FlushPendingIngressCandidates()
    {
        if (!_isPageActive)
        {
            _ingressUiFlushTimer?.Stop();
            return;
        }

        if (Volatile.Read(ref _pendingVisibleRefreshCount) > 0)
        {
            CommitQueueUiSnapshotIfNeeded(force: false);
            NotifyQueueGridInvalidated();
        }

        bool shouldContinue = Volatile.Read(ref _pendingIngressItemCount) > 0 ||
                              Volatile.Read(ref _activeIngressOperationCount) > 0 ||
                              Volatile.Read(ref _ingressAppendWorkerRunning) > 0;
        if (!shouldContinue)
        {
            _ingressUiFlushTimer?.Stop();
            CommitQueueUiSnapshotIfNeeded(force: true);
            HandleIngressPipelineProgressChanged();
        }
    }

    /// <summary>
    /// Drains at most 512 rows per tick; removing each row from the key set lets a later update
    /// queue it again, and rows still at -1 are dropped. The timer stops only when no rows and no
    /// metrics refresh remain.
    /// </summary>
    private void FlushPendingCalculationUiUpdates()
    {
        if (!_isPageActive)
        {
            _calculationUiFlushTimer?.Stop();
            return;
        }

        int batchLimit = GetCalculationUiUpdatesPerTick();
        List<int> dirtyRows = new(Math.Min(batchLimit, 64));
        while (dirtyRows.Count < batchLimit && _pendingCalculationRowUpdates.TryDequeue(out int rowIndex))
        {
            _pendingCalculationRowIndexSet.TryRemove(rowIndex, out _);
            if (rowIndex >= 0)
            {
                dirtyRows.Add(rowIndex);
            }
        }

        if (Interlocked.Exchange(ref _pendingCalculationMetricsRefresh, 0) == 1)
        {
            UpdateSummary();
            NotifyQueueActionCommandsChanged();
        }

        if (dirtyRows.Count > 0)
        {
            NotifyQueueRowsInvalidated(dirtyRows);
        }

        if (_pendingCalculationRowUpdates.IsEmpty && Volatile.Read(ref _pendingCalculationMetricsRefresh) == 0)
        {
            _calculationUiFlushTimer?.Stop();
        }
    }

    private void EnqueueIngressBatch(IReadOnlyList<FileIngressCandidate> batch)
    {
        foreach (FileIngressCandidate candidate in batch)
        {
            // New items start with RowIndex -1; AppendPendingIngressBatch gives them their real
            // position.
            _pendingIngressItems.Enqueue(new HashQueueCoreItem(
                candidate.FilePath,
                candidate.DisplayName,
                candidate.FileSize,
                candidate.SourceLastWriteUtc,
                -1));
        }

        // Added once per batch, after every item of the batch has been enqueued.
        Interlocked.Add(ref _pendingIngressItemCount, batch.Count);
    }

    private bool AppendPendingIngressBatch(List<HashQueueCoreItem> batch, ConcurrentQueue<HashQueueCoreItem> sourceQueue)
    {
        lock (_allFilesSync)
        {
            // ClearFiles replaces the queue before it empties _allFiles under this lock, so a batch
            // taken from the old queue is dropped instead of coming back after the clear.
            if (!ReferenceEquals(sourceQueue, _pendingIngressItems))
            {
                return false;
            }

            foreach (HashQueueCoreItem item in batch)
            {
                // With 3 rows already queued, a 2-item batch receives rows 3 and 4.
                item.RowIndex = _allFiles.Count;
                _allFiles.Add(item);
                TrackQueueItem(item);
            }
        }

        return true;
    }

    /// <summary>
    /// The queue and key set are replaced rather than drained, so rows enqueued by a late worker
    /// land in the discarded objects.
    /// </summary>
    private void ClearPendingCalculationUiUpdates()
    {
        _calculationUiFlushTimer?.Stop();
        Interlocked.Exchange(ref _calculationUiFlushSchedulePending, 0);
        Interlocked.Exchange(ref _pendingCalculationMetricsRefresh, 0);
        _pendingCalculationRowUpdates = new ConcurrentQueue<int>();
        _pendingCalculationRowIndexSet = new ConcurrentDictionary<int, byte>();
    }

    private void FlushAllPendingCalculationUiUpdates()
    {
        // This drains everything left, up to 512 rows per pass, so final row states reach the grid
        // before IsCalculating turns false. While the page is hidden the rows stay queued for
        // SetPageActive(true).
        while (_isPageActive &&
               (!_pendingCalculationRowUpdates.IsEmpty || Volatile.Read(ref _pendingCalculationMetricsRefresh) == 1))
        {
            // Each pass handles up to 512 rows and consumes the metrics flag.
            FlushPendingCalculationUiUpdates();
        }

        _calculationUiFlushTimer?.Stop();
    }

    /// <summary>
    /// The order matters: restart the timer if work remains, recompute IsImporting, and only then
    /// apply a held summary, which needs IsImporting false.
    /// </summary>
    private void HandleIngressPipelineProgressChanged()
    {
        EnsureIngressUiFlushRunningIfNeeded();
        UpdateIngressPipelineState();
        TryApplyPendingIngressCompletionSummary();
    }

    private void EnsureIngressUiFlushRunningIfNeeded()
    {
        if (Volatile.Read(ref _pendingIngressItemCount) > 0 ||
            Volatile.Read(ref _ingressAppendWorkerRunning) > 0)
        {
            EnsureIngressUiFlushRunning();
        }
    }

    private void UpdateIngressPipelineState()
    {
        // True while any import call, queued item or running worker remains; the same three
        // signals as IsIngressPipelineBusy.
        IsImporting = Volatile.Read(ref _activeIngressOperationCount) > 0 ||
                      Volatile.Read(ref _pendingIngressItemCount) > 0 ||
                      Volatile.Read(ref _ingressAppendWorkerRunning) > 0;
        if (!IsImporting)
        {
            // Refreshes the counts text; a held import summary applied right after replaces it.
            UpdateSummary();
        }
    }

    /// <summary>
    /// An empty queue shows a fixed hint; otherwise the total, completed and pending counts.
    /// </summary>
    private void UpdateSummary()
    {
        if (FileCount == 0)
        {
            QueueSummary = "把文件加入列表后，就可以直接在这里开始 ED2K 计算。";
            NotifyQueueMetricsChanged();
            return;
        }
        QueueSummary = $"当前共有 {FileCount} 个文件，已完成 {CompletedCount} 个，待计算 {PendingCount} 个。";
        NotifyQueueMetricsChanged();
    }

    /// <summary>
    /// Called under the lock; completed and result counts rise on the same condition, and failed
    /// items count as exportable.
    /// </summary>
    private void TrackQueueItem(HashQueueCoreItem item)
    {
        _totalSizeBytes += item.FileSize;
        if (item.IsRunning)
        {
            _runningCount++;
        }

        if (item.HasResult)
        {
            _completedCount++;
        }

        _ = _queuedFilePaths.Add(item.FilePath);

        if (item.HasResult)
        {
            _resultCount++;
        }

        if (IsExportable(item))
        {
            _exportableCount++;
        }
    }

    /// <summary>
    /// Each decrement stops at zero, so untracking an item twice cannot make a counter negative.
    /// </summary>
    private void UntrackQueueItem(HashQueueCoreItem item)
    {
        _totalSizeBytes -= item.FileSize;
        if (item.IsRunning && _runningCount > 0)
        {
            _runningCount--;
        }

        if (item.HasResult && _completedCount > 0)
        {
            _completedCount--;
        }

        _ = _queuedFilePaths.Remove(item.FilePath);

        if (item.HasResult && _resultCount > 0)
        {
            _resultCount--;
        }

        if (IsExportable(item) && _exportableCount > 0)
        {
            _exportableCount--;
        }
    }

    private void NotifyStateChanged()
    {
        NotifyQueueMetricsChanged();
        NotifyCommandStateChanged();
    }

    /// <summary>
    /// Applies worker-reported deltas under the lock with a floor of zero: a running count of 0
    /// with a delta of -1 stays 0.
    /// </summary>
    private void AdjustTrackedCounters(int runningDelta, int completedDelta, int resultDelta, int exportableDelta)
    {
        lock (_allFilesSync)
        {
            _runningCount = Math.Max(0, _runningCount + runningDelta);
            _completedCount = Math.Max(0, _completedCount + completedDelta);
            _resultCount = Math.Max(0, _resultCount + resultDelta);
            _exportableCount = Math.Max(0, _exportableCount + exportableDelta);
        }
    }

    /// <summary>
    /// Resets the pending row count when forced, when at least 2048 rows are pending, or when 250
    /// ms have passed; 300 rows after 100 ms wait, while 300 rows after 260 ms are committed, which
    /// also releases the append worker.
    /// </summary>
    private void CommitQueueUiSnapshotIfNeeded(bool force)
    {
        if (!force && _pendingVisibleRefreshCount <= 0)
        {
            return;
        }

        long now = Environment.TickCount64;
        bool reachedBatchThreshold = _pendingVisibleRefreshCount >= QueueSnapshotBatchSize;
        bool reachedTimeThreshold = now - _lastQueueSnapshotAtTick >= QueueSnapshotMinIntervalMs;
        if (!force && !reachedBatchThreshold && !reachedTimeThreshold)
        {
            return;
        }

        _pendingVisibleRefreshCount = 0;
        _lastQueueSnapshotAtTick = now;
    }

    /// <summary>
    /// Raises change notifications for every property derived from the counters, so bindings
    /// re-read them.
    /// </summary>
    private void NotifyQueueMetricsChanged()
    {
        OnPropertyChanged(nameof(FileCount));
        OnPropertyChanged(nameof(RunningCount));
        OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(TotalSizeText));
        OnPropertyChanged(nameof(QueueStateTitle));
        OnPropertyChanged(nameof(QueueStateDescription));
        OnPropertyChanged(nameof(EmptyStateVisibility));
        OnPropertyChanged(nameof(QueueVisibility));
        OnPropertyChanged(nameof(CanStartCalculation));
        OnPropertyChanged(nameof(CanAddFiles));
        OnPropertyChanged(nameof(CanClearFiles));
        OnPropertyChanged(nameof(CanCopyResults));
        OnPropertyChanged(nameof(CanExportResults));
        OnPropertyChanged(nameof(CanRemoveSelectedQueueItems));
        OnPropertyChanged(nameof(CanCopySelectedQueueResults));
        OnPropertyChanged(nameof(CanOpenSelectedQueueFiles));
        OnPropertyChanged(nameof(CanOpenSelectedQueueFolders));
        OnPropertyChanged(nameof(CanAddSelectedQueueResultsToResourceLibrary));
    }

    private void NotifyQueueGridInvalidated()
    {
        QueueGridInvalidated?.Invoke();
    }

    private void NotifyQueueRowsInvalidated(IReadOnlyList<int> rowIndexes)
    {
        if (rowIndexes.Count <= 0)
        {
            return;
        }

        QueueRowsInvalidated?.Invoke(rowIndexes);
    }

    private void NotifyQueueSelectionInvalidated()
    {
        QueueSelectionInvalidated?.Invoke();
    }

    /// <summary>
    /// Also refreshes the selection-based properties and every generated command's CanExecute.
    /// </summary>
    private void NotifyCommandStateChanged()
    {
        NotifyQueueActionCommandsChanged();
        OnPropertyChanged(nameof(CanModifyHash));
        OnPropertyChanged(nameof(CanRestoreHash));
        OnPropertyChanged(nameof(CanRecalculateSelectedQueueItems));
        OnPropertyChanged(nameof(CanRemoveSelectedQueueItems));
        OnPropertyChanged(nameof(CanCopySelectedQueueResults));
        OnPropertyChanged(nameof(CanOpenSelectedQueueFiles));
        OnPropertyChanged(nameof(CanOpenSelectedQueueFolders));
        OnPropertyChanged(nameof(CanAddSelectedQueueResultsToResourceLibrary));
        OnPropertyChanged(nameof(CanPauseCalculation));
        OnPropertyChanged(nameof(CanCancelCalculation));
        OnPropertyChanged(nameof(PauseCalculationButtonText));
        AddFilesCommand.NotifyCanExecuteChanged();
        ClearFilesCommand.NotifyCanExecuteChanged();
        CopyAllResultsCommand.NotifyCanExecuteChanged();
        ExportResultsCommand.NotifyCanExecuteChanged();
        ModifyHashCommand.NotifyCanExecuteChanged();
        RestoreHashCommand.NotifyCanExecuteChanged();
        TogglePauseCalculationCommand.NotifyCanExecuteChanged();
        CancelCalculationCommand.NotifyCanExecuteChanged();
        StartCalculationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A narrower refresh used by calculation ticks, covering only the queue-wide commands.
    /// </summary>
    private void NotifyQueueActionCommandsChanged()
    {
        OnPropertyChanged(nameof(CanStartCalculation));
        OnPropertyChanged(nameof(CanAddFiles));
        OnPropertyChanged(nameof(CanClearFiles));
        OnPropertyChanged(nameof(CanCopyResults));
        OnPropertyChanged(nameof(CanExportResults));
        AddFilesCommand.NotifyCanExecuteChanged();
        ClearFilesCommand.NotifyCanExecuteChanged();
        CopyAllResultsCommand.NotifyCanExecuteChanged();
        ExportResultsCommand.NotifyCanExecuteChanged();
        StartCalculationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Joins only the non-zero parts: 5 added and 2 duplicates give two segments; all zeros give
    /// the fixed no-files message.
    /// </summary>
    private static string BuildImportSummary(int addedCount, int filteredCount, int duplicateCount, int invalidCount)
    {
        List<string> segments = new(4);
        if (addedCount > 0)
        {
            segments.Add($"已加入 {addedCount} 个文件");
        }

        if (filteredCount > 0)
        {
            segments.Add($"按后缀过滤 {filteredCount} 个");
        }

        if (duplicateCount > 0)
        {
            segments.Add($"已跳过重复 {duplicateCount} 个");
        }

        if (invalidCount > 0)
        {
            segments.Add($"已跳过无效 {invalidCount} 个");
        }

        return segments.Count == 0
            ? "没有可加入的文件。"
            : string.Join("，", segments) + "。";
    }

    /// <summary>
    /// Export and shutdown messages are appended only when present, each after a space.
    /// </summary>
    private static string BuildCompletionSummary(
        int successCount,
        int failureCount,
        AutoExportResult exportResult,
        AutoShutdownResult shutdownResult)
    {
        string summary = $"计算完成: 成功 {successCount} 个，失败 {failureCount} 个。";

        if (!string.IsNullOrWhiteSpace(exportResult.Message))
        {
            summary += " " + exportResult.Message;
        }

        if (!string.IsNullOrWhiteSpace(shutdownResult.Message))
        {
            summary += " " + shutdownResult.Message;
        }

        return summary;
    }

    private static void RefreshFileState(HashQueueCoreItem item)
    {
        // The changed file is looked up in history by its new size and write time.
        FileInfo fileInfo = new(item.FilePath);
        item.FileSize = fileInfo.Length;
        item.SourceLastWriteUtc = fileInfo.LastWriteTimeUtc;
    }

    private static string BuildHashMutationSummary(string actionName, int successCount, int failureCount)
    {
        return $"{actionName}完成: 成功 {successCount} 个，失败 {failureCount} 个。";
    }

    private string BuildCancellationSummary(int successCount, int failureCount)
    {
        // Counts items whose status text is exactly the cancelled text set by
        // ApplyCancellationState.
        int cancelledCount = GetAllFilesSnapshot().Count(item => item.StatusText == "已取消");

        return $"计算已取消: 成功 {successCount} 个，失败 {failureCount} 个，取消 {cancelledCount} 个。";
    }

    /// <summary>
    /// Items still running when the run was cancelled are stopped, marked cancelled and released
    /// from their reservation.
    /// </summary>
    private void ApplyCancellationState()
    {
        lock (_allFilesSync)
        {
            foreach (HashQueueCoreItem item in _allFiles)
            {
                if (item.IsRunning)
                {
                    item.IsRunning = false;
                    item.StatusText = "已取消";
                    item.ProgressText = "已取消";
                    item.ElapsedMilliseconds = null;
                    item.CompletedAt = DateTime.Now;
                    item.ResetCalculationReservation();
                    continue;
                }

                // Queued items that never ran are marked cancelled too, and lose the reservation
                // their batch took. Items with a result, and failed items (status text starting
                // with "失败"), keep their state.
                // BuildCancellationSummary counts exactly this cancelled status text.
                if (!item.HasResult && !item.StatusText.StartsWith("失败", StringComparison.Ordinal))
                {
                    // Same cancelled state and reservation release as for the running items above.
                    item.StatusText = "已取消";
                    item.ProgressText = "已取消";
                    item.ElapsedMilliseconds = null;
                    item.CompletedAt = DateTime.Now;
                    item.ResetCalculationReservation();
                }
            }
        }

        // Counters are rebuilt afterwards, since running items were changed without the tracked
        // deltas.
        RecalculateTrackedCounters();
        NotifyQueueGridInvalidated();
    }

    private static int GetLargeFileParallelism(HashCalculationSettingsSnapshot settings)
    {
        // Clamped to at least 1, so a zero setting still runs one file at a time.
        return Math.Max(1, settings.LargeFileParallelism);
    }

    private static int GetCalculationUiUpdatesPerTick()
    {
        return 512;
    }

    private static int GetCalculationUiFlushIntervalMs()
    {
        return 8;
    }

    /// <summary>
    /// Full recount under the lock, used after bulk changes where per-item deltas are unknown.
    /// </summary>
    private void RecalculateTrackedCounters()
    {
        lock (_allFilesSync)
        {
            _totalSizeBytes = 0;
            _runningCount = 0;
            _completedCount = 0;
            _resultCount = 0;
            _exportableCount = 0;

            foreach (HashQueueCoreItem item in _allFiles)
            {
                _totalSizeBytes += item.FileSize;
                if (item.IsRunning)
                {
                    _runningCount++;
                }

                if (item.HasResult)
                {
                    _completedCount++;
                    _resultCount++;
                }

                if (IsExportable(item))
                {
                    _exportableCount++;
                }
            }
        }
    }

    private static bool IsExportable(HashQueueCoreItem item)
    {
        // Failed items count as exportable as well as items with a result.
        return item.HasResult || item.StatusText.StartsWith("失败", StringComparison.Ordinal);
    }

    private void EnsureIngressAppendWorkerRunning()
    {
        // Only the caller that switches the flag from 0 to 1 starts the task.
        if (Interlocked.Exchange(ref _ingressAppendWorkerRunning, 1) != 0)
        {
            return;
        }

        _ = Task.Run(ProcessPendingIngressItemsAsync);
    }

    private async Task ProcessPendingIngressItemsAsync()
    {
        // A quarter of the rows-per-tick setting, clamped to 24..96: 24 gives 24 and 400 gives 96;
        // since the batch is at most 96, the next limit is always 4096.
        int batchSize = Math.Clamp(_ingressUiRowsPerTick / 4, 24, 96);
        int maxPendingVisibleRefresh = Math.Max(4096, batchSize * 4);
        var batch = new List<HashQueueCoreItem>(batchSize);

        try
        {
            do
            {
                // Backpressure: waits in 12 ms steps while too many appended rows are uncommitted,
                // which happens while the page is hidden and its timer is stopped; it stops
                // waiting once no import runs and nothing is queued.
                while (Volatile.Read(ref _pendingVisibleRefreshCount) >= maxPendingVisibleRefresh)
                {
                    if (Volatile.Read(ref _activeIngressOperationCount) == 0 &&
                        Volatile.Read(ref _pendingIngressItemCount) == 0)
                    {
                        break;
                    }

                    await Task.Delay(12).ConfigureAwait(false);
                }

                // Read once, so AppendPendingIngressBatch can tell whether ClearFiles swapped the
                // queue while this batch was taken.
                ConcurrentQueue<HashQueueCoreItem> pendingItems = _pendingIngressItems;
                batch.Clear();
                while (batch.Count < batchSize && pendingItems.TryDequeue(out HashQueueCoreItem? item))
                {
                    Interlocked.Decrement(ref _pendingIngressItemCount);
                    batch.Add(item);
                }

                // An empty take ends the worker only when no import call is active; otherwise it
                // polls again after 8 ms.
                if (batch.Count == 0)
                {
                    if (Volatile.Read(ref _activeIngressOperationCount) == 0)
                    {
                        break;
                    }

                    await Task.Delay(8).ConfigureAwait(false);
                    continue;
                }

                if (!AppendPendingIngressBatch(batch, pendingItems))
                {
                    // The batch came from a cleared queue and is discarded.
                    continue;
                }

                Interlocked.Add(ref _pendingVisibleRefreshCount, batch.Count);
                // During a run, newly appended files are also registered with the taskbar tracker
                // so overall progress includes them.
                if (IsCalculating)
                {
                    foreach (HashQueueCoreItem item in batch)
                    {
                        _taskbarProgressTracker.RegisterPendingFile(item.FilePath, item.FileSizeBytes);
                    }
                }
                RequestIngressUiFlush();
                // A short pause between batches spaces the appends out against the UI timer.
                await Task.Delay(4).ConfigureAwait(false);
            }
            while (true);
        }
        finally
        {
            // The flag is cleared first; if items arrived after the last empty check, a new worker
            // is started so they are not stranded.
            Interlocked.Exchange(ref _ingressAppendWorkerRunning, 0);
            RequestIngressUiFlush();
            if (Volatile.Read(ref _pendingIngressItemCount) > 0)
            {
                EnsureIngressAppendWorkerRunning();
            }
        }
    }

    private void ClearPendingIngressItems()
    {
        // Each item drained from the replaced queue is counted off, as the worker counts off what it
        // takes, so the count stays right while the worker is still running.
        ConcurrentQueue<HashQueueCoreItem> clearedItems = Interlocked.Exchange(ref _pendingIngressItems, new ConcurrentQueue<HashQueueCoreItem>());
        while (clearedItems.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _pendingIngressItemCount);
        }
    }

    /// <summary>
    /// Copies are taken under the lock so callers can enumerate them while workers change the list.
    /// </summary>
    private HashQueueCoreItem[] GetAllFilesSnapshot()
    {
        lock (_allFilesSync)
        {
            return [.. _allFiles];
        }
    }

    private string[] GetQueuedFilePathSnapshot()
    {
        lock (_allFilesSync)
        {
            return [.. _queuedFilePaths];
        }
    }

    private bool IsIngressPipelineBusy()
    {
        return Volatile.Read(ref _activeIngressOperationCount) > 0 ||
               Volatile.Read(ref _pendingIngressItemCount) > 0 ||
               Volatile.Read(ref _ingressAppendWorkerRunning) > 0;
    }

    /// <summary>
    /// Requests are dropped while the page is hidden; SetPageActive restarts the timer when the
    /// page is shown again.
    /// </summary>
    private void RequestIngressUiFlush()
    {
        if (!_isPageActive)
        {
            return;
        }

        if (Application.Current.Dispatcher.CheckAccess())
        {
            EnsureIngressUiFlushRunning();
            return;
        }

        if (Interlocked.Exchange(ref _ingressUiSchedulePending, 1) == 0)
        {
            _ = Application.Current.Dispatcher.InvokeAsync(EnsureIngressUiFlushRunning);
        }
    }

    /// <summary>
    /// Applies the held message only once the pipeline is idle, logs it when it was marked for
    /// logging, and clears it so it is shown once.
    /// </summary>
    private void TryApplyPendingIngressCompletionSummary()
    {
        if (IsImporting || string.IsNullOrWhiteSpace(_pendingIngressCompletionSummary))
        {
            return;
        }

        QueueSummary = _pendingIngressCompletionSummary!;
        if (_shouldLogPendingIngressCompletionSummary)
        {
            _logService.AppendSystem(_pendingIngressCompletionSummary!);
        }

        _pendingIngressCompletionSummary = null;
        _shouldLogPendingIngressCompletionSummary = false;
        NotifyStateChanged();
    }

    /// <summary>
    /// Scales with processor count: 12 processors give 8 normally and 16 in high-performance mode
    /// (24 clamped), while 4 give 4 and 8.
    /// </summary>
    private static int GetSmallFileParallelism(HashCalculationSettingsSnapshot settings)
    {
        int processorCount = Math.Max(1, Environment.ProcessorCount);
        if (!settings.IsHighPerformanceMode)
        {
            return Math.Clamp(processorCount, 1, 8);
        }

        return Math.Clamp(processorCount * 2, 1, 16);
    }

    private static int GetDynamicModeParallelism(HashCalculationSettingsSnapshot settings)
    {
        // Dynamic mode uses small-file parallelism only for the small-file mode value; any other
        // non-smart value uses the large-file setting.
        return IsSmallFileCalculationMode(settings)
            ? GetSmallFileParallelism(settings)
            : GetLargeFileParallelism(settings);
    }

    private static bool IsSmartCalculationMode(HashCalculationSettingsSnapshot settings)
    {
        // Exact ordinal match against the stored mode text; any other value falls through to
        // dynamic mode.
        return string.Equals(settings.CalculationMode, "智能模式", StringComparison.Ordinal);
    }

    private static bool IsSmallFileCalculationMode(HashCalculationSettingsSnapshot settings)
    {
        return string.Equals(settings.CalculationMode, "针对小文件", StringComparison.Ordinal);
    }

    private static long GetSmartModeSmallFileThresholdBytes(HashCalculationSettingsSnapshot settings)
    {
        return settings.SmartModeThresholdBytes;
    }

    public TaskbarProgressSnapshot GetTaskbarProgressSnapshot()
    {
        return _taskbarProgressTracker.GetSnapshot();
    }
}
