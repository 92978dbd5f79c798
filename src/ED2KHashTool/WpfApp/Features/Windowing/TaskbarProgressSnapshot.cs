/*
 * Immutable value pairing a display state with a progress fraction;
 * default(TaskbarProgressSnapshot) holds NoProgress, 0 and false.
 */
namespace ED2KHashTool.WpfApp.Features.Windowing;

/// <summary>
/// 某一时刻的任务栏进度；默认值表示没有进度。
/// </summary>
public readonly struct TaskbarProgressSnapshot
{
    public TaskbarProgressSnapshot(TaskbarProgressDisplayState state, double progressValue, bool hasProgress)
    {
        State = state;
        ProgressValue = progressValue;
        HasProgress = hasProgress;
    }

    public TaskbarProgressDisplayState State { get; }

    /// <summary>
    /// 0 到 1 之间的进度比例。
    /// </summary>
    public double ProgressValue { get; }

    /// <summary>
    /// Stored as passed in, not derived from State or ProgressValue.
    /// </summary>
    public bool HasProgress { get; }
}
