/*
 * Checks the taskbar progress tracker. The bar aggregates the bytes of files still to calculate. A
 * failed file shows the error state, and pausing overrides that. Clear removes all progress.
 */
using ED2KHashTool.WpfApp.Features.Queueing;
using ED2KHashTool.WpfApp.Features.Windowing;

namespace ED2KHashTool.WpfApp.Tests;

public sealed class TaskbarProgressTrackerTests
{
    [Fact]
    public void SnapshotAggregatesBytesOfFilesStillToCalculate()
    {
        var tracker = new TaskbarProgressTracker();
        // The item that already has a link is excluded, so the total is 100 + 300 = 400 bytes.
        tracker.BeginSession(
        [
            new HashQueueCoreItem("a", "a", 100, default, 0),
            new HashQueueCoreItem("b", "b", 300, default, 1),
            new HashQueueCoreItem("done", "done", 1000, default, 2) { Ed2kLink = "ed2k://|file|done|1000|00|/" }
        ]);

        // "A" and "a" name the same file, so paths are matched without regard to case.
        tracker.ReportFileProgress("A", 50, 100);
        // An older report for the same file does not move the bar back.
        tracker.ReportFileProgress("a", 20, 100);

        var snapshot = tracker.GetSnapshot();
        Assert.Equal(TaskbarProgressDisplayState.Normal, snapshot.State);
        // 50 bytes of 400 gives 0.125. The later report of 20 did not lower it.
        Assert.Equal(50 / 400d, snapshot.ProgressValue);
    }

    [Fact]
    public void FailureShowsErrorAndPauseWinsOverIt()
    {
        var tracker = new TaskbarProgressTracker();
        tracker.BeginSession([new HashQueueCoreItem("a", "a", 100, default, 0)]);

        // A failed file still counts as complete, so the bar reaches 1 in the error state.
        tracker.CompleteFileProgress("a", 100, success: false);
        var failed = tracker.GetSnapshot();
        Assert.Equal((TaskbarProgressDisplayState.Error, 1d), (failed.State, failed.ProgressValue));

        tracker.SetPaused(true);
        Assert.Equal(TaskbarProgressDisplayState.Paused, tracker.GetSnapshot().State);

        tracker.Clear();
        Assert.False(tracker.GetSnapshot().HasProgress);
    }
}
