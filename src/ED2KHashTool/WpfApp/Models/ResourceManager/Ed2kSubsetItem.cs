/*
 * Subset row with its id, name and optional owning board id.
 */
namespace ED2KHashTool.WpfApp.Models.ResourceManager;

/// <summary>板块下的一个子集；BoardId 为 null 表示不属于任何板块。</summary>
public sealed class Ed2kSubsetItem
{
    public long Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public long? BoardId { get; init; }
}
