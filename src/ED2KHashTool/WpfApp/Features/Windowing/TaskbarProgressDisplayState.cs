/*
 * Taskbar progress states; NoProgress, listed first, is the enum's zero default.
 */
namespace ED2KHashTool.WpfApp.Features.Windowing;

/// <summary>
/// 任务栏进度的显示状态；NoProgress 为默认值。
/// </summary>
public enum TaskbarProgressDisplayState
{
    NoProgress,
    Indeterminate,
    Normal,
    Error,
    Paused
}
