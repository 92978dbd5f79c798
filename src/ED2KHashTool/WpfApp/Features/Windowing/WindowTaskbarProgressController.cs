/*
 * Shows tracker snapshots on the window's taskbar button, on the window's UI thread. Apply only
 * stores the newest snapshot. On the UI thread it is applied at once; otherwise at most one
 * Background-priority dispatcher call is queued, and that call applies whichever snapshot is
 * newest when it runs. Queued applies are limited to one per 120 ms unless the state changes or
 * progress reaches completion.
 */
using System.Windows;
using System.Windows.Shell;

namespace ED2KHashTool.WpfApp.Features.Windowing;

public sealed class WindowTaskbarProgressController
{
    private const int MinUiUpdateIntervalMs = 120;

    private readonly Window _window;
    private readonly object _sync = new();
    /// <summary>
    /// Written from any thread under _sync, whereas _lastAppliedSnapshot and _lastUiUpdateAt are
    /// used only by TryApplyLatestSnapshot on the UI thread.
    /// </summary>
    private TaskbarProgressSnapshot _latestSnapshot;
    private TaskbarProgressSnapshot _lastAppliedSnapshot;
    private long _lastUiUpdateAt;
    private int _refreshPending;

    public WindowTaskbarProgressController(Window window)
    {
        _window = window;
    }

    public void Apply(TaskbarProgressSnapshot snapshot)
    {
        lock (_sync)
        {
            _latestSnapshot = snapshot;
        }

        if (_window.Dispatcher.CheckAccess())
        {
            TryApplyLatestSnapshot(force: true);
            return;
        }

        // Several off-thread snapshots that arrive before the queued call runs collapse into one
        // apply of the latest.
        if (Interlocked.Exchange(ref _refreshPending, 1) == 0)
        {
            _window.Dispatcher.InvokeAsync(() => TryApplyLatestSnapshot(force: false),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void TryApplyLatestSnapshot(bool force)
    {
        TaskbarProgressSnapshot snapshot;

        // The pending flag is cleared before the snapshot is read, so an off-thread Apply that
        // stores a newer snapshot after this read queues another call for it.
        Interlocked.Exchange(ref _refreshPending, 0);
        lock (_sync)
        {
            snapshot = _latestSnapshot;
        }

        var stateChanged = snapshot.State != _lastAppliedSnapshot.State ||
                           snapshot.HasProgress != _lastAppliedSnapshot.HasProgress;
        // Values near 1 count as finished, so the final fill is never held back by the 120 ms
        // limit.
        var progressCrossedCompletion = snapshot.HasProgress && snapshot.ProgressValue >= 0.999999;
        var now = Environment.TickCount64;

        // A snapshot skipped here is not retried; it appears only when a later Apply triggers
        // another attempt.
        if (!force &&
            !stateChanged &&
            !progressCrossedCompletion &&
            (now - _lastUiUpdateAt) < MinUiUpdateIntervalMs)
        {
            return;
        }

        ApplyCore(snapshot);
        _lastAppliedSnapshot = snapshot;
        _lastUiUpdateAt = now;
    }

    private void ApplyCore(TaskbarProgressSnapshot snapshot)
    {
        // Creates the TaskbarItemInfo on first use if the window has none.
        var taskbarInfo = _window.TaskbarItemInfo ?? (_window.TaskbarItemInfo = new TaskbarItemInfo());

        // Any unlisted state removes the progress display from the taskbar.
        taskbarInfo.ProgressState = snapshot.State switch
        {
            TaskbarProgressDisplayState.Indeterminate => TaskbarItemProgressState.Indeterminate,
            TaskbarProgressDisplayState.Normal => TaskbarItemProgressState.Normal,
            TaskbarProgressDisplayState.Error => TaskbarItemProgressState.Error,
            TaskbarProgressDisplayState.Paused => TaskbarItemProgressState.Paused,
            _ => TaskbarItemProgressState.None
        };

        taskbarInfo.ProgressValue = snapshot.HasProgress
            ? Math.Clamp(snapshot.ProgressValue, 0d, 1d)
            : 0d;
    }
}
