namespace ED2K_Hash_Tool.Features.Core;

/// <summary>
/// 单条导出数据（从队列项或历史记录转换而来）。
/// 在 App 层构建，传给 ExportFileWriter.WriteCsv 写出 CSV。
/// 说明：这是导出适配用的内部 DTO，不承载历史记录查询真实 DTO 的规则含义，
/// 但对“导出哪些历史记录”仍然受查询服务结果影响。
/// </summary>
public sealed class ExportRowData {
    /// <summary>已计算的 ed2k:// 协议链接。</summary>
    public string Ed2kLink { get; init; } = string.Empty;

    /// <summary>不含路径的原始文件名。</summary>
    public required string FileName { get; init; }

    /// <summary>文件完整路径。</summary>
    public required string FilePath { get; init; }

    /// <summary>文件大小（字节）。</summary>
    public required long FileSizeBytes { get; init; }

    /// <summary>计算耗时（毫秒），null 表示无记录。</summary>
    public long? ElapsedMilliseconds { get; init; }

    /// <summary>计算速度（MB/s），null 表示无记录或耗时为 0。</summary>
    public double? SpeedMbPerSecond { get; init; }

    /// <summary>中文状态文本：完成 / 待计算 / 计算中 / 已取消 / 已跳过(历史重复) / 失败: 原因。</summary>
    public string StatusText { get; init; } = string.Empty;

    /// <summary>完成时间，null 表示未完成。</summary>
    public DateTime? CompletedAt { get; init; }
}
