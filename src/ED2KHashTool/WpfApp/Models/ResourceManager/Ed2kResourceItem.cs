/*
 * One resource row as read from the resources table, with board and subset names joined in and
 * empty when unset.
 */
using ED2KHashTool.WpfApp.Features.ResourceManager;

namespace ED2KHashTool.WpfApp.Models.ResourceManager;

/// <summary>
/// 资源库中的一条 ED2K 资源。文本成员为空时是空字符串而不是 null；
/// 未分类的资源 BoardId 为 null，没有子集的资源 SubsetId 为 null。
/// </summary>
public sealed class Ed2kResourceItem
{
    public long Id { get; init; }

    public string Ed2kLink { get; init; } = string.Empty;

    /// <summary>链接中的文件名。</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>链接中的文件大小（字节）。</summary>
    public long FileSizeBytes { get; init; }

    /// <summary>
    /// Recomputed from FileSizeBytes on every read, so it cannot drift from the stored size.
    /// </summary>
    public string FileSizeText => ResourceSizeFormatter.Format(FileSizeBytes);

    public long? BoardId { get; init; }

    public string BoardName { get; init; } = string.Empty;

    /// <summary>
    /// May be set while BoardId is null, for a subset that belongs to no board.
    /// </summary>
    public long? SubsetId { get; init; }

    public string SubsetName { get; init; } = string.Empty;

    public string Tags { get; init; } = string.Empty;

    public string Note { get; init; } = string.Empty;

    public bool IsFavorite { get; init; }

    /// <summary>导入时的来源名称，例如文本文件名或“粘贴内容”。</summary>
    public string SourceName { get; init; } = string.Empty;
}
