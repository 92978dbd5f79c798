/*
 * Counts returned by ImportAsync; invalid counts lines, while imported and duplicate count links.
 */
namespace ED2KHashTool.WpfApp.Models.ResourceManager;

/// <summary>一次导入的新增、重复与无效条数。</summary>
public sealed class Ed2kResourceImportResult
{
    public int ImportedCount { get; init; }

    public int DuplicateCount { get; init; }

    public int InvalidCount { get; init; }
}
