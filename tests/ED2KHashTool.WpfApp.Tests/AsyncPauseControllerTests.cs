/*
 * Checks three things about AsyncPauseController: its wait completes at once when not paused,
 * stays pending after Pause until Resume, and, when cancelled while pending, throws without
 * resuming the controller.
 */
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.Tests;

public sealed class AsyncPauseControllerTests
{
    [Fact]
    public async Task WaitHoldsWhilePausedAndEndsOnResume()
    {
        var controller = new AsyncPauseController();
        Assert.True(controller.WaitIfPausedAsync(CancellationToken.None).IsCompleted);

        controller.Pause();
        var wait = controller.WaitIfPausedAsync(CancellationToken.None);
        Assert.False(wait.IsCompleted);

        controller.Resume();
        // The five-second bound makes a wait that never ends fail the test instead of hanging it.
        await wait.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(controller.IsPaused);
    }

    [Fact]
    public async Task CancelledWaitLeavesControllerPaused()
    {
        var controller = new AsyncPauseController();
        controller.Pause();
        using var cancellation = new CancellationTokenSource();
        var wait = controller.WaitIfPausedAsync(cancellation.Token);

        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
        Assert.True(controller.IsPaused);
    }
}
