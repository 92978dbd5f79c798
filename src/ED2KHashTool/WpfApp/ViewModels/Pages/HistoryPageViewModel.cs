/*
 * Loads hash history records through the history service into an in-memory list that a grid reads
 * by row index, then acts on the rows the grid reports as selected. The grid and this object stay
 * in step through two events and the selection array. QueryAsync replaces the list, and ApplyItems
 * raises HistoryGridInvalidated, empties the selection and raises HistorySelectionInvalidated. The
 * grid writes its selection back through SetSelectedHistoryRows, and each selection change
 * re-evaluates the Can flags and the delete and clear commands. Deleting and clearing both end
 * with a fresh query, so the list follows the store even when the change failed.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ED2K_Hash_Tool.Features.Core;
using ED2KHashTool.WpfApp.Models;
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.ViewModels.Pages;

/// <summary>
/// 历史记录页状态对象。
/// 负责按条件查询历史记录，并对选中记录执行复制、导出、打开文件夹、加入资源库和删除。
/// </summary>
public sealed partial class HistoryPageViewModel : ObservableObject
{
    /// <summary>
    /// The order matters: index i stands for 1024 to the power i+1 bytes, because QueryAsync
    /// derives the unit size from an entry's position, so reordering or inserting entries changes
    /// the byte value of every size filter.
    /// </summary>
    private static readonly string[] SizeUnits = ["KB", "MB", "GB", "TB", "PB"];

    private readonly HistoryPageService _historyPageService = new();
    private readonly SettingsService _settingsService = new();
    private readonly AppDialogService _dialogService = AppDialogService.Instance;
    private readonly ApplicationLogService _logService = ApplicationLogService.Instance;
    private readonly ResourceImportWorkflowService _resourceImportWorkflowService = new();
    private readonly ShellLaunchService _shellLaunchService = new();
    private readonly CalculationAutoExportService _exportService = new();
    private readonly HashCalculationSettingsProvider _settingsProvider = new();
    /// <summary>
    /// This list is replaced as a whole by ApplyItems and is never edited in place; row indexes
    /// coming from the grid are positions in this list.
    /// </summary>
    private IReadOnlyList<HistoryItem> _items = [];
    /// <summary>
    /// These are row indexes into _items and may be stale, so readers go through GetSelectedItems,
    /// which drops indexes outside the list.
    /// </summary>
    private int[] _selectedRowIndexes = [];

    /// <summary>
    /// 记录列表整体变化时触发，网格据此刷新行数和内容。
    /// </summary>
    public event Action? HistoryGridInvalidated;

    /// <summary>
    /// 选中行由状态对象改变时触发，网格据此同步选中状态。
    /// </summary>
    public event Action? HistorySelectionInvalidated;

    /// <summary>
    /// 创建状态对象并立即加载一次历史记录。
    /// </summary>
    public HistoryPageViewModel()
    {
        // The task is not awaited, so the constructor returns before the first load finishes, and
        // the grid stays empty until ApplyItems runs.
        _ = QueryAsync();
    }

    /// <summary>
    /// 开始日期（含当天）。
    /// </summary>
    [ObservableProperty]
    private DateTime? _startDate;

    /// <summary>
    /// 结束日期（含当天）。
    /// </summary>
    [ObservableProperty]
    private DateTime? _endDate;

    /// <summary>
    /// 匹配文件名、路径或链接的关键字。
    /// </summary>
    [ObservableProperty]
    private string _keyword = string.Empty;

    /// <summary>
    /// 最小大小，单位为 <see cref="SizeUnitText"/>。
    /// </summary>
    [ObservableProperty]
    private string _minSizeText = string.Empty;

    /// <summary>
    /// 最大大小，单位为 <see cref="SizeUnitText"/>。
    /// </summary>
    [ObservableProperty]
    private string _maxSizeText = string.Empty;

    /// <summary>
    /// 大小筛选所用的单位，来自设置 HistorySizeUnit。
    /// </summary>
    [ObservableProperty]
    private string _sizeUnitText = "MB";

    /// <summary>
    /// 当前加载的记录数。
    /// </summary>
    public int RecordCount => _items.Count;

    /// <summary>
    /// 网格行数。
    /// </summary>
    public int HistoryRowCount => _items.Count;

    /// <summary>
    /// This counts only selected rows that have a non-blank link, so a selection whose links are
    /// all blank leaves copying disabled. None of these flags raise change notifications by
    /// themselves; NotifySelectionStateChanged raises them.
    /// </summary>
    public bool CanCopySelectedHistoryLinks => GetSelectedTexts(item => item.Ed2kLink).Length > 0;

    public bool CanCopySelectedHistoryPaths => GetSelectedTexts(item => item.FilePath).Length > 0;

    /// <summary>
    /// Unlike the copy flags, this checks only that some index is selected, not that the record has
    /// a path.
    /// </summary>
    public bool CanOpenSelectedHistoryFolders => _selectedRowIndexes.Length > 0;

    public bool CanExportSelectedHistory => _selectedRowIndexes.Length > 0;

    /// <summary>
    /// Adding rows to the resource library needs the same thing as copying links: at least one
    /// non-blank link in the selection.
    /// </summary>
    public bool CanAddSelectedHistoryToResourceLibrary => CanCopySelectedHistoryLinks;

    public bool CanDeleteSelected => _selectedRowIndexes.Length > 0;

    /// <summary>
    /// This flag depends on the loaded list rather than on the selection. It is refreshed through
    /// NotifySelectionStateChanged, which ApplyItems calls after every load.
    /// </summary>
    public bool CanClearAll => RecordCount > 0;

    /// <summary>
    /// 按行号取记录；行号超出范围时返回 false。
    /// </summary>
    public bool TryGetHistoryItemByRowIndex(int rowIndex, [MaybeNullWhen(false)] out HistoryItem item)
    {
        if (rowIndex < 0 || rowIndex >= _items.Count)
        {
            item = null;
            return false;
        }

        item = _items[rowIndex];
        return true;
    }

    /// <summary>
    /// 当前选中的行号。
    /// </summary>
    public int[] GetSelectedHistoryRowIndexes()
    {
        // A copy is returned, so a caller that changes the array cannot alter the stored
        // selection.
        return [.. _selectedRowIndexes];
    }

    /// <summary>
    /// 由网格写回选中的行号。
    /// </summary>
    public void SetSelectedHistoryRows(int[] rowIndexes)
    {
        // The input is copied for the same reason, and then the flags and commands are
        // re-evaluated for the new selection.
        _selectedRowIndexes = [.. rowIndexes];
        NotifySelectionStateChanged();
    }

    /// <summary>
    /// 按当前筛选条件重新加载历史记录。
    /// </summary>
    [RelayCommand]
    private async Task QueryAsync()
    {
        // The unit is read on every query, so a change made on the settings page applies without
        // reopening this page.
        SizeUnitText = GetSizeUnit(_settingsService.Load().HistorySizeUnit);
        // Example: MB sits at index 1, so the shift is 10 × 2 = 20 and unitBytes is 1048576. KB
        // gives 1024 and PB gives 2^50. SizeUnitText was just set from GetSizeUnit, which returns
        // only entries of SizeUnits, so the index is never -1.
        long unitBytes = 1L << (10 * (Array.IndexOf(SizeUnits, SizeUnitText) + 1));
        // The end date is inclusive, so it runs to the last tick of that day.
        DateTime? endTime = EndDate?.Date.AddDays(1).AddTicks(-1);

        try
        {
            // The start date is cut to midnight and the end date runs to the last tick of its day,
            // so choosing the same day for both covers that whole day. A blank or unparsable size
            // box passes null and leaves that bound open.
            var items = await _historyPageService.QueryAsync(
                StartDate?.Date,
                endTime,
                Keyword,
                ParseSizeBytes(MinSizeText, unitBytes),
                ParseSizeBytes(MaxSizeText, unitBytes));
            ApplyItems(items);
            _logService.Append("信息", $"历史记录查询完成，共 {items.Count} 条。");
        }
        catch (Exception ex)
        {
            // On failure the previously loaded list stays as it was; the problem is reported only
            // through the log and an error dialog.
            await ReportFailureAsync("历史记录查询失败", ex);
        }
    }

    /// <summary>
    /// 确认后删除选中的记录并重新加载。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    private async Task DeleteSelectedAsync()
    {
        // These are the ids of selected rows that are still inside the list; if there are none,
        // the method returns before any dialog is shown.
        long[] ids = GetSelectedItems().Select(item => item.Id).ToArray();
        if (ids.Length == 0)
        {
            return;
        }

        bool confirmed = await _dialogService.ShowConfirmationAsync(
            "删除历史记录",
            $"确定删除选中的 {ids.Length} 条历史记录吗？此操作不可撤销。",
            "删除",
            "取消");
        if (!confirmed)
        {
            return;
        }

        try
        {
            await _historyPageService.DeleteByIdsAsync(ids);
            _logService.Append("信息", $"已删除 {ids.Length} 条历史记录。");
        }
        catch (Exception ex)
        {
            await ReportFailureAsync("删除历史记录失败", ex);
        }

        // This reload runs whether the delete succeeded or not, so the grid shows what the store
        // now holds; the reload also clears the selection.
        await QueryAsync();
    }

    /// <summary>
    /// 确认后清空全部历史记录、压缩数据库并重新加载。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearAll))]
    private async Task ClearAllAsync()
    {
        bool confirmed = await _dialogService.ShowConfirmationAsync(
            "清空历史记录",
            "确定清空全部历史记录吗？此操作不可撤销。",
            "清空",
            "取消");
        if (!confirmed)
        {
            return;
        }

        try
        {
            await _historyPageService.ClearAllAndCompactAsync();
            _logService.Append("信息", "已清空全部历史记录。");
        }
        catch (Exception ex)
        {
            await ReportFailureAsync("清空历史记录失败", ex);
        }

        // As with delete, the list is reloaded after a failure too. After a successful clear the
        // empty result disables CanClearAll and the clear command.
        await QueryAsync();
    }

    /// <summary>
    /// 复制选中记录的 ED2K 链接，每行一条。
    /// </summary>
    public void CopySelectedHistoryLinks() => CopySelected(GetSelectedTexts(item => item.Ed2kLink), " ED2K 链接");

    /// <summary>
    /// 复制选中记录的文件路径，每行一条。
    /// </summary>
    public void CopySelectedHistoryPaths() => CopySelected(GetSelectedTexts(item => item.FilePath), "文件路径");

    /// <summary>
    /// 打开选中记录的原文件所在文件夹。
    /// </summary>
    public void OpenSelectedHistoryFolders()
    {
        // Each folder is opened separately, and the bool result is discarded, so one path that
        // cannot be opened does not stop the rest.
        foreach (HistoryItem item in GetSelectedItems())
        {
            _ = _shellLaunchService.TryOpenContainingFolder(item.FilePath);
        }
    }

    /// <summary>
    /// 弹出保存对话框，把选中记录导出为 TXT 或 CSV（与计算页的手动导出相同）。
    /// </summary>
    public void ExportSelectedHistory()
    {
        // The history Result text becomes the export's status column; the other fields map across
        // by name.
        ExportRowData[] rows = GetSelectedItems()
            .Select(item => new ExportRowData
            {
                FileName = item.FileName,
                FilePath = item.FilePath,
                FileSizeBytes = item.FileSizeBytes,
                Ed2kLink = item.Ed2kLink,
                StatusText = item.Result,
                ElapsedMilliseconds = item.ElapsedMilliseconds,
                SpeedMbPerSecond = item.SpeedMbPerSecond,
                CompletedAt = item.CompletedAt
            })
            .ToArray();
        if (rows.Length == 0)
        {
            return;
        }

        // Hash calculation settings are loaded for each export, so changes made after this page
        // opened are used.
        AutoExportResult result = _exportService.TryManualExport(rows, _settingsProvider.Load());
        // A cancelled save dialog stays silent.
        if (result.Cancelled)
        {
            return;
        }

        if (result.Succeeded)
        {
            AppSnackbarService.Instance.ShowSuccess("导出完成", result.Message);
        }
        else
        {
            AppSnackbarService.Instance.ShowError("导出失败", result.Message);
        }

        // Both success and failure messages go to the system log; a cancelled export has already
        // returned and logs nothing.
        _logService.AppendSystem(result.Message);
    }

    /// <summary>
    /// 把选中记录的链接通过导入对话框加入资源库。
    /// </summary>
    public async Task AddSelectedHistoryToResourceLibraryAsync()
    {
        string[] links = GetSelectedTexts(item => item.Ed2kLink);
        if (links.Length == 0)
        {
            return;
        }

        string? message = await _resourceImportWorkflowService.ImportLinksWithDialogAsync(
            links,
            sourceName: "历史记录",
            callerTitle: "历史记录页面");
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        _logService.Append("信息", $"历史记录页面: {message}");
    }

    /// <summary>
    /// The order of steps matters: the grid first gets the new row count, then the emptied
    /// selection, and only after that are the flags and commands re-evaluated, so none of them
    /// reads indexes from the old list.
    /// </summary>
    private void ApplyItems(IReadOnlyList<HistoryItem> items)
    {
        _items = items;
        OnPropertyChanged(nameof(RecordCount));
        HistoryGridInvalidated?.Invoke();
        // Row indexes of the previous list point at other records now, so the selection is dropped
        // after the grid has its new row count.
        _selectedRowIndexes = [];
        HistorySelectionInvalidated?.Invoke();
        NotifySelectionStateChanged();
    }

    /// <summary>
    /// Example: with three records and a stored selection of [1, 5], only record 1 is returned.
    /// Negative or too-large indexes are skipped, and the result keeps the order of the selection
    /// array.
    /// </summary>
    private HistoryItem[] GetSelectedItems()
    {
        return _selectedRowIndexes
            .Where(index => index >= 0 && index < _items.Count)
            .Select(index => _items[index])
            .ToArray();
    }

    /// <summary>
    /// Blank texts are dropped, so the result can be shorter than the selection. Callers use its
    /// length both to enable actions and for the counts shown in messages.
    /// </summary>
    private string[] GetSelectedTexts(Func<HistoryItem, string> select)
    {
        return GetSelectedItems()
            .Select(select)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToArray();
    }

    /// <summary>
    /// An empty list returns before the clipboard is touched, so its contents are not overwritten.
    /// Otherwise the lines are joined with the platform newline, and the count appears in both the
    /// log and a snackbar. kind is appended directly after the count, so it must carry its own
    /// leading space where one is wanted.
    /// </summary>
    private void CopySelected(string[] lines, string kind)
    {
        if (lines.Length == 0)
        {
            return;
        }

        System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, lines));
        string message = $"已复制 {lines.Length} 条{kind}。";
        _logService.Append("信息", message);
        AppSnackbarService.Instance.ShowSuccess("复制完成", message);
    }

    /// <summary>
    /// Changing these properties does not re-query the generated commands' CanExecute, so the
    /// delete and clear commands are notified explicitly after the properties.
    /// </summary>
    private void NotifySelectionStateChanged()
    {
        OnPropertyChanged(nameof(CanCopySelectedHistoryLinks));
        OnPropertyChanged(nameof(CanCopySelectedHistoryPaths));
        OnPropertyChanged(nameof(CanOpenSelectedHistoryFolders));
        OnPropertyChanged(nameof(CanExportSelectedHistory));
        OnPropertyChanged(nameof(CanAddSelectedHistoryToResourceLibrary));
        OnPropertyChanged(nameof(CanDeleteSelected));
        OnPropertyChanged(nameof(CanClearAll));
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        ClearAllCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The same title and exception message go to both the log and the error dialog.
    /// </summary>
    private async Task ReportFailureAsync(string title, Exception exception)
    {
        _logService.Append("错误", $"{title}: {exception.Message}");
        await _dialogService.ShowErrorAsync("历史记录", $"{title}: {exception.Message}");
    }

    /// <summary>
    /// Example: " gb " becomes "GB" and is kept, while null, an empty string or "bytes" become
    /// "MB".
    /// </summary>
    private static string GetSizeUnit(string? unit)
    {
        // An unknown unit falls back to MB, the settings default.
        string normalized = unit?.Trim().ToUpperInvariant() ?? string.Empty;
        return SizeUnits.Contains(normalized) ? normalized : "MB";
    }

    private static long? ParseSizeBytes(string? text, long unitBytes)
    {
        // Text that is not a finite number leaves the bound out. The cast saturates, so a value
        // too large for long becomes long.MaxValue. For example, 1.5 in GB gives 1610612736.
        if (!double.TryParse(text?.Trim(), out double number) || !double.IsFinite(number))
        {
            return null;
        }

        // The number is multiplied before the cast, so a fraction of a unit is kept down to whole
        // bytes: 0.5 in KB gives 512. TryParse is called without a format provider, so it reads
        // the text in the current culture's number format.
        return (long)(number * unitBytes);
    }
}
