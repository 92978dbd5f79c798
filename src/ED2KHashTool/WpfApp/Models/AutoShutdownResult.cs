/*
 * Outcome of the auto-shutdown step; the shared Disabled instance has both flags false and an
 * empty message.
 */
namespace ED2KHashTool.WpfApp.Models;

/// <summary>
/// 自动关机的结果；Disabled 表示未启用，消息为空。
/// </summary>
public sealed record AutoShutdownResult(bool ShutdownScheduled, bool Cancelled, string Message)
{
    public static AutoShutdownResult Disabled { get; } = new(false, false, string.Empty);
}
