/*
 * Source name and raw text; ImportAsync scans the text line by line.
 */
namespace ED2KHashTool.WpfApp.Models.ResourceManager;

/// <summary>一份待导入的文本及其来源名称。</summary>
public sealed class Ed2kImportSource
{
    public string SourceName { get; init; } = string.Empty;

    public string Content { get; init; } = string.Empty;
}
