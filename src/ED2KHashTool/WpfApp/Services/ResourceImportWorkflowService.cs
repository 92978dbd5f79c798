/*
 * Runs the ED2K import flow for other pages. It cleans the given links and opens the import dialog
 * pre-filled with them and with the existing boards and subsets. It then imports whatever the
 * dialog yields through ResourceManagerService and announces a summary. Success and failure are
 * both written to the application log with the caller's title as a prefix, and failures are also
 * shown in an error dialog.
 */
using System.Windows;
using ED2KHashTool.WpfApp.Models.ResourceManager;
using ED2KHashTool.WpfApp.Views.Windows;

namespace ED2KHashTool.WpfApp.Services;

public sealed class ResourceImportWorkflowService
{
    private readonly ResourceManagerService _resourceManagerService = new();
    private readonly AppDialogService _dialogService = AppDialogService.Instance;
    private readonly ApplicationLogService _logService = ApplicationLogService.Instance;

    public async Task<string?> ImportLinksWithDialogAsync(IEnumerable<string> ed2kLinks, string sourceName, string callerTitle)
    {
        var normalizedLinks = ed2kLinks
            .Select(link => link?.Trim() ?? string.Empty)
            .Where(link => !string.IsNullOrWhiteSpace(link))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (normalizedLinks.Length == 0)
        {
            await _dialogService.ShowInfoAsync("资源库", "当前选中项没有可导入的 ED2K 链接。");
            // A null return means nothing was imported: there were no links, the dialog was
            // cancelled, it gave no sources, or an error occurred.
            return null;
        }

        try
        {
            var boards = await _resourceManagerService.ListBoardsAsync();
            var subsets = await _resourceManagerService.ListSubsetsAsync();
            var dialog = new ResourceImportDialog(
                boardName: string.Empty,
                subsetName: string.Empty,
                tags: string.Empty,
                note: string.Empty,
                markAsFavorite: false,
                boards: boards,
                subsets: subsets,
                initialContent: string.Join(Environment.NewLine, normalizedLinks))
            {
                Owner = Application.Current?.MainWindow
            };

            if (dialog.ShowDialog() != true)
                return null;

            var sources = dialog.ImportSources;
            // ImportSources comes from the dialog, not from normalizedLinks, so it is checked for
            // emptiness again here.
            if (sources.Count == 0)
            {
                await _dialogService.ShowInfoAsync("资源库", "请先输入 ED2K 链接或选择文本文件。");
                return null;
            }

            var message = await ImportDialogSourcesAsync(dialog, sources);
            _logService.Append("成功", $"{callerTitle}添加到资源库成功: {message}");
            return message;
        }
        catch (Exception ex)
        {
            // The log keeps the full exception text, while the user sees only its message.
            _logService.Append("错误", $"{callerTitle}添加到资源库失败: {ex}");
            await _dialogService.ShowErrorAsync("资源库", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Imports the sources with the dialog's board, subset, tags, note and favourite mark, shows the
    /// summary and returns it.
    /// </summary>
    public async Task<string> ImportDialogSourcesAsync(ResourceImportDialog dialog, IReadOnlyList<Ed2kImportSource> sources)
    {
        var result = await _resourceManagerService.ImportAsync(
            sources,
            new Ed2kResourceImportOptions
            {
                BoardName = dialog.EnteredBoardName,
                SubsetName = dialog.EnteredSubsetName,
                Tags = dialog.EnteredTags,
                Note = dialog.EnteredNote,
                MarkAsFavorite = dialog.MarkAsFavorite
            });

        // The summary counts new, duplicate and invalid entries from the import result.
        var message = $"导入完成: 新增 {result.ImportedCount} 条，重复 {result.DuplicateCount} 条，无效 {result.InvalidCount} 条。";
        AppSnackbarService.Instance.ShowSuccess("资源库", message, 3);
        return message;
    }
}
