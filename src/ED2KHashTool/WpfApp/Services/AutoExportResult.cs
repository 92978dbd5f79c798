namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 导出结果（计算结果与日志共用）；Disabled 表示自动导出未启用，消息为空。
/// </summary>
public sealed record AutoExportResult(bool Succeeded, bool Cancelled, string Message, string? FilePath)
{
    /// <summary>
    /// FilePath is null because no file is written when export is disabled.
    /// </summary>
    public static AutoExportResult Disabled { get; } = new(false, false, string.Empty, null);
}
