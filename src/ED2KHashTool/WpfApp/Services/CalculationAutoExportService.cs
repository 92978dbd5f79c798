/*
 * Turns finished queue items into export rows and writes them either as CSV or as a plain list of
 * ED2K links. Output goes to the configured directory automatically, or to a file the user picks
 * in a save dialog. Both paths share BuildExportRows, GetSuggestedExportFileName and
 * WriteExportFile, and they report their outcome as an AutoExportResult instead of throwing.
 * Before it touches the disk, the automatic path checks, in order, the enabled flag, an empty row
 * set and a blank directory.
 */
using ED2K_Hash_Tool.Features.Core;
using ED2KHashTool.WpfApp.Features.Queueing;
using ED2KHashTool.WpfApp.Models;
using Microsoft.Win32;
using System.IO;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 负责根据当前导出设置输出自动导出文件，以及复用手动导出流程。
/// </summary>
public sealed class CalculationAutoExportService
{
    /// <summary>
    /// 在队列计算结束后尝试按当前设置自动导出结果。
    /// </summary>
    public AutoExportResult TryAutoExport(IReadOnlyCollection<HashQueueCoreItem> items, HashCalculationSettingsSnapshot settings)
    {
        if (!settings.AutoExportEnabled)
        {
            return AutoExportResult.Disabled;
        }

        ExportRowData[] exportRows = BuildExportRows(items);
        if (exportRows.Length == 0)
        {
            return new AutoExportResult(false, false, "自动导出已启用，但当前没有可导出的结果。", null);
        }

        if (string.IsNullOrWhiteSpace(settings.AutoExportDirectory))
        {
            return new AutoExportResult(false, false, "自动导出已启用，但导出目录为空。", null);
        }

        // Directory creation and the write share one try block, so a missing or unwritable
        // directory is reported with the same failure message as a write error.
        try
        {
            Directory.CreateDirectory(settings.AutoExportDirectory);
            string filePath = Path.Combine(settings.AutoExportDirectory, GetSuggestedExportFileName(settings.AutoExportFormat));
            WriteExportFile(filePath, exportRows, settings.AutoExportFormat, settings.CsvExportProfile);
            return new AutoExportResult(true, false, $"已自动导出结果到: {filePath}", filePath);
        }
        catch (Exception ex)
        {
            return new AutoExportResult(false, false, $"自动导出失败: {FailureReasonFormatter.GetExportReason(ex)}", null);
        }
    }

    public AutoExportResult TryManualExport(IReadOnlyCollection<HashQueueCoreItem> items, HashCalculationSettingsSnapshot settings)
        => TryManualExport(BuildExportRows(items), settings);

    /// <summary>
    /// 弹出手动导出对话框并按当前格式写入用户选定的文件。
    /// </summary>
    public AutoExportResult TryManualExport(ExportRowData[] exportRows, HashCalculationSettingsSnapshot settings)
    {
        if (exportRows.Length == 0)
        {
            return new AutoExportResult(false, false, "当前没有可导出的结果。", null);
        }

        // Only a case-insensitive "CSV" selects CSV. Any other stored format, including unknown
        // ones, is treated as TXT here and in WriteExportFile.
        string exportFormat = string.Equals(settings.AutoExportFormat, "CSV", StringComparison.OrdinalIgnoreCase)
            ? "CSV"
            : "TXT";

        SaveFileDialog dialog = new()
        {
            Title = "导出结果",
            Filter = "文本文件 (*.txt)|*.txt|CSV 文件 (*.csv)|*.csv",
            FileName = GetSuggestedExportFileName(exportFormat),
            DefaultExt = exportFormat.Equals("CSV", StringComparison.OrdinalIgnoreCase) ? ".csv" : ".txt",
            AddExtension = true,
            OverwritePrompt = true,
            FilterIndex = exportFormat.Equals("CSV", StringComparison.OrdinalIgnoreCase) ? 2 : 1
        };

        // ShowDialog blocks until the user closes the dialog. A false or null result (cancel)
        // falls through to the result that has the second flag set and an empty message.
        if (dialog.ShowDialog() == true)
        {
            // The written format follows the extension of the chosen name, not the filter index.
            // "out.csv" is written as CSV even under the text filter, and any other extension is
            // written as TXT.
            string selectedFormat = Path.GetExtension(dialog.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)
                ? "CSV"
                : "TXT";

            try
            {
                WriteExportFile(dialog.FileName, exportRows, selectedFormat, settings.CsvExportProfile);
                return new AutoExportResult(true, false, $"导出成功: {dialog.FileName}", dialog.FileName);
            }
            catch (Exception ex)
            {
                return new AutoExportResult(false, false, $"导出失败: {FailureReasonFormatter.GetExportReason(ex)}", null);
            }
        }

        return new AutoExportResult(false, true, string.Empty, null);
    }

    private static string GetSuggestedExportFileName(string format)
    {
        string extension = string.Equals(format, "CSV", StringComparison.OrdinalIgnoreCase) ? "csv" : "txt";
        // The name uses local time to the second, so two exports started in the same second get
        // the same suggested name.
        return $"ED2K_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}";
    }

    private static void WriteExportFile(string filePath, IReadOnlyList<ExportRowData> rows, string format, CsvExportProfile csvExportProfile)
    {
        if (string.Equals(format, "CSV", StringComparison.OrdinalIgnoreCase))
        {
            ExportFileWriter.WriteCsv(filePath, rows, csvExportProfile);
            return;
        }

        // TXT output holds one entry per row that has a non-blank link. A null link becomes an
        // empty string in BuildExportRows and is therefore left out here, while CSV receives every
        // row.
        string[] ed2kLinks = rows
            .Where(row => !string.IsNullOrWhiteSpace(row.Ed2kLink))
            .Select(row => row.Ed2kLink)
            .ToArray();
        ExportFileWriter.WriteTxt(filePath, ed2kLinks);
    }

    private static ExportRowData[] BuildExportRows(IReadOnlyCollection<HashQueueCoreItem> items)
    {
        // A row is kept when the item has a result or its status text begins with the failure
        // prefix "失败". Every other item is dropped.
        return items
            .Where(item => item.HasResult || item.StatusText.StartsWith("失败", StringComparison.Ordinal))
            .Select(item => new ExportRowData
            {
                FileName = item.FileName,
                FilePath = item.FilePath,
                FileSizeBytes = item.FileSizeBytes,
                Ed2kLink = item.Ed2kLink ?? string.Empty,
                StatusText = item.StatusText,
                ElapsedMilliseconds = item.ElapsedMilliseconds,
                SpeedMbPerSecond = item.SpeedMbPerSecond,
                CompletedAt = item.CompletedAt
            })
            .ToArray();
    }
}
