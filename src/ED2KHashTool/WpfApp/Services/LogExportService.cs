/*
 * Exports log text to a file the user picks in a Save As dialog. The outcome is reported as an
 * AutoExportResult instead of being thrown.
 */
using System.IO;
using Microsoft.Win32;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 抽离日志导出通路，负责弹出“另存为”对话框及写入文件。
/// </summary>
public sealed class LogExportService
{
    /// <summary>
    /// 尝试触发导出操作。
    /// </summary>
    /// <param name="text">要导出的日志文本内容。</param>
    /// <returns>包含成功/失败状态、提示消息及目标文件路径的导出结果。</returns>
    public AutoExportResult TryExport(string text)
    {
        // Blank text returns before any dialog opens.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new AutoExportResult(false, false, "当前没有可导出的日志。", null);
        }

        // The default file name embeds the local time as yyyyMMdd_HHmmss. The dialog asks before
        // it overwrites an existing file.
        var dialog = new SaveFileDialog
        {
            Filter = "Text Files|*.txt|All Files|*.*",
            Title = "导出软件日志",
            FileName = $"SoftwareLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            DefaultExt = ".txt",
            AddExtension = true,
            OverwritePrompt = true
        };

        // 弹出文件选择窗口
        if (dialog.ShowDialog() != true)
        {
            // A cancelled dialog, or a null dialog result, is the only case where the second flag
            // is true. That result carries an empty message.
            return new AutoExportResult(false, true, string.Empty, null);
        }

        try
        {
            File.WriteAllText(dialog.FileName, text, System.Text.Encoding.UTF8);
            return new AutoExportResult(
                true,
                false,
                $"软件日志已导出到: {dialog.FileName}",
                dialog.FileName);
        }
        catch (Exception ex)
        {
            // Write errors become a failed result that holds the exception message.
            return new AutoExportResult(false, false, $"导出日志失败: {ex.Message}", null);
        }
    }
}
