namespace ED2KHashTool.WpfApp.Models;

/// <summary>
/// 运行日志中的一条记录。
/// </summary>
public sealed class LogEntryItem
{
    public DateTime Timestamp { get; init; }

    public string Level { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// The time as written into the log text, for example "08:05:09".
    /// </summary>
    public string TimeText => Timestamp.ToString("HH:mm:ss");
}
