/*
 * ImportAsync trims Tags and Note, and resolves BoardName and SubsetName to ids, creating any that
 * do not yet exist.
 */
namespace ED2KHashTool.WpfApp.Models.ResourceManager;

/// <summary>导入时写入每条新资源的板块、子集、标签、备注与收藏标记。</summary>
public sealed class Ed2kResourceImportOptions
{
    public string BoardName { get; init; } = string.Empty;

    public string SubsetName { get; init; } = string.Empty;

    public string Tags { get; init; } = string.Empty;

    public string Note { get; init; } = string.Empty;

    public bool MarkAsFavorite { get; init; }
}
