/*
 * Writes export files as UTF-8, either plain text with one line per entry or CSV whose columns are
 * picked by a profile. WriteCsv builds the column list once, then writes a header row followed by
 * one row per record, quoting every cell.
 */
using System.IO;
using System.Text;

namespace ED2K_Hash_Tool.Features.Core;

/// <summary>
/// 负责导出文本/CSV 文件，避免在业务按钮中直接拼接保存逻辑。
/// </summary>
public static class ExportFileWriter
{
    /// <summary>
    /// 导出每行一条记录的文本文件。
    /// </summary>
    public static void WriteTxt(string filePath, IReadOnlyList<string> lines)
    {
        // Each list item becomes one line, and any existing file at the path is overwritten.
        File.WriteAllLines(filePath, lines, Encoding.UTF8);
    }

    /// <summary>
    /// 按勾选字段导出 CSV 文件。
    /// </summary>
    public static void WriteCsv(string filePath, IReadOnlyList<ExportRowData> rows, CsvExportProfile profile)
    {
        // A null profile is replaced by a newly constructed default profile.
        var columns = GetSelectedColumns(profile ?? new CsvExportProfile());
        // Index 0 holds the header, so 3 rows give 4 lines.
        var content = new string[rows.Count + 1];
        content[0] = string.Join(",", columns.Select(column => Escape(column.Header)));

        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            content[index + 1] = string.Join(",", columns.Select(column => Escape(column.ValueFactory(row))));
        }

        File.WriteAllLines(filePath, content, Encoding.UTF8);
    }

    private static IReadOnlyList<CsvColumnDefinition> GetSelectedColumns(CsvExportProfile profile)
    {
        // Column order follows the fixed order of the checks below, not the order the options were
        // ticked. The capacity matches the eight optional columns.
        var columns = new List<CsvColumnDefinition>(8);
        if (profile.IncludeFileName)
        {
            columns.Add(new CsvColumnDefinition("文件名", row => row.FileName));
        }

        if (profile.IncludeEd2k)
        {
            columns.Add(new CsvColumnDefinition("ED2K", row => row.Ed2kLink));
        }

        if (profile.IncludeFileSize)
        {
            columns.Add(new CsvColumnDefinition("文件大小", row => FileSizeFormatter.ToHumanReadable(row.FileSizeBytes)));
        }

        if (profile.IncludeStatus)
        {
            columns.Add(new CsvColumnDefinition("状态", row => row.StatusText));
        }

        if (profile.IncludeElapsedMilliseconds)
        {
            // A null value becomes an empty cell rather than the text "null".
            columns.Add(new CsvColumnDefinition("耗时(ms)", row => row.ElapsedMilliseconds?.ToString() ?? string.Empty));
        }

        if (profile.IncludeSpeedMbPerSecond)
        {
            columns.Add(new CsvColumnDefinition("MB/s", row => row.SpeedMbPerSecond?.ToString("0.00") ?? string.Empty));
        }

        if (profile.IncludeCompletedAt)
        {
            columns.Add(new CsvColumnDefinition("计算时间", row => row.CompletedAt?.ToString("yyyy/MM/dd HH:mm:ss") ?? string.Empty));
        }

        if (profile.IncludeFilePath)
        {
            columns.Add(new CsvColumnDefinition("完整路径", row => row.FilePath));
        }

        // With no flag set, a lone ED2K column is used so the CSV is never left without columns.
        if (columns.Count == 0)
        {
            columns.Add(new CsvColumnDefinition("ED2K", row => row.Ed2kLink));
        }

        return columns;
    }

    private static string Escape(string? value)
    {
        var text = value ?? string.Empty;
        // Embedded quotes are doubled and the whole value is wrapped, so a"b becomes "a""b".
        text = text.Replace("\"", "\"\"", StringComparison.Ordinal);
        return $"\"{text}\"";
    }

    /// <summary>
    /// Pairs the header text with the function that derives that column's cell from a row.
    /// </summary>
    private sealed record CsvColumnDefinition(string Header, Func<ExportRowData, string> ValueFactory);
}
