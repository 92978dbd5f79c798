/*
 * Lets background work wait while the user pauses it. The resume signal starts out already
 * completed. Pause swaps in a new, unfinished signal. Resume puts back a completed one and
 * completes the old one outside the lock, which releases every waiter. Because continuations run
 * asynchronously, the waiting code never runs inline on the thread that called Resume.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ED2KHashTool.WpfApp.Services;

public sealed class AsyncPauseController
{
    private readonly object _sync = new();
    private bool _isPaused;
    private TaskCompletionSource _resumeSignal = CreateCompletedSignal();

    public bool IsPaused
    {
        get
        {
            lock (_sync)
            {
                return _isPaused;
            }
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            // A second Pause keeps the existing signal, so code already waiting on it is not left
            // on an abandoned signal.
            if (_isPaused)
            {
                return;
            }

            _isPaused = true;
            _resumeSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        TaskCompletionSource? signal = null;
        lock (_sync)
        {
            if (!_isPaused)
            {
                return;
            }

            _isPaused = false;
            signal = _resumeSignal;
            _resumeSignal = CreateCompletedSignal();
        }

        signal.TrySetResult();
    }

    public Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        Task waitTask;
        lock (_sync)
        {
            if (!_isPaused)
            {
                return Task.CompletedTask;
            }

            waitTask = _resumeSignal.Task;
        }

        // If the token is cancelled, the returned task fails with OperationCanceledException. The
        // pause state is not changed.
        return waitTask.WaitAsync(cancellationToken);
    }

    private static TaskCompletionSource CreateCompletedSignal()
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.TrySetResult();
        return signal;
    }
}
