/*
 * One history grid row with init-only values; CompletedAtText and FileSizeText are recomputed from
 * CompletedAt and FileSizeBytes on every read rather than stored.
 */
using ED2K_Hash_Tool.Features.Core;

namespace ED2KHashTool.WpfApp.Models;

/// <summary>
/// 历史记录页网格中的一条记录，由历史数据库中的记录转换而来。
/// </summary>
public sealed class HistoryItem
{
    public long Id { get; init; }

    public string FileName { get; init; } = string.Empty;

    public string FilePath { get; init; } = string.Empty;

    public long FileSizeBytes { get; init; }

    public string Ed2kLink { get; init; } = string.Empty;

    public DateTime CompletedAt { get; init; }

    /// <summary>
    /// 结果文本；空白状态已由查询服务显示为“完成”。
    /// </summary>
    public string Result { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, unlike the other numbers, so an absent value can be told apart from zero.
    /// </summary>
    public long? ElapsedMilliseconds { get; init; }

    public double? SpeedMbPerSecond { get; init; }

    /// <summary>
    /// 完成时间文本，格式与 CSV 导出写入的时间相同。
    /// </summary>
    public string CompletedAtText => CompletedAt.ToString("yyyy/MM/dd HH:mm:ss");

    /// <summary>
    /// 便于阅读的文件大小文本，例如 1.50 KB。
    /// </summary>
    public string FileSizeText => FileSizeFormatter.ToHumanReadable(FileSizeBytes);
}
