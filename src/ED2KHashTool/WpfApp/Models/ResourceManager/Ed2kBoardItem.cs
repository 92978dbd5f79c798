/*
 * Board row: database id and name, fixed after creation.
 */
namespace ED2KHashTool.WpfApp.Models.ResourceManager;

/// <summary>资源库中的一个板块。</summary>
public sealed class Ed2kBoardItem
{
    public long Id { get; init; }

    public string Name { get; init; } = string.Empty;
}
