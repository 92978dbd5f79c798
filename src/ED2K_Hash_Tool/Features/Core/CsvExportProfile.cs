namespace ED2K_Hash_Tool.Features.Core;

/// <summary>
/// 导出列配置 Profile。
/// 默认输出文件名 / ED2K / 大小 / 状态 / 完成时间列。
/// 其余字段属于导出层行为外的扩展控制项。
/// </summary>
public sealed class CsvExportProfile {
    /// <summary>
    /// 是否输出文件名列。
    /// </summary>
    public bool IncludeFileName { get; set; } = true;

    /// <summary>
    /// 是否输出文件完整路径列。
    /// 属于导出协议外的扩展列。
    /// </summary>
    public bool IncludeFilePath { get; set; }

    /// <summary>
    /// 是否输出 ED2K 链接列。
    /// </summary>
    public bool IncludeEd2k { get; set; } = true;

    /// <summary>
    /// 是否输出文件大小列。
    /// </summary>
    public bool IncludeFileSize { get; set; } = true;

    /// <summary>
    /// 是否输出耗时列。
    /// 属于导出协议外的扩展列。
    /// </summary>
    public bool IncludeElapsedMilliseconds { get; set; }

    /// <summary>
    /// 是否输出速度列。
    /// 属于导出协议外的扩展列。
    /// </summary>
    public bool IncludeSpeedMbPerSecond { get; set; }

    /// <summary>
    /// 是否输出状态列。
    /// </summary>
    public bool IncludeStatus { get; set; } = true;

    /// <summary>
    /// 是否输出完成时间列。
    /// </summary>
    public bool IncludeCompletedAt { get; set; } = true;
}
