using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.ViewModels.Pages;

/// <summary>
/// 日志页状态对象。
/// 负责按级别筛选日志文本，并提供清空与导出操作。
/// </summary>
public sealed partial class LogPageViewModel : ObservableObject, IDisposable
{
    private readonly ApplicationLogService _logService = ApplicationLogService.Instance;
    private readonly LogExportService _logExportService = new();
    private bool _isDisposed;

    [ObservableProperty]
    private string _logText = string.Empty;

    [ObservableProperty]
    private string _selectedFilter = "全部";

    [ObservableProperty]
    private bool _isLogCollectionDisabled;

    /// <summary>
    /// "全部" shows every entry; the others are the levels the program writes.
    /// </summary>
    public string[] FilterOptions { get; } = ["全部", "信息", "成功", "错误"];

    /// <summary>
    /// Raised after every refresh of the log text, so the page can scroll to the newest line.
    /// </summary>
    public event EventHandler? ScrollToLatestRequested;

    public LogPageViewModel()
    {
        _logService.EntriesChanged += OnEntriesChanged;
        RefreshLog();
    }

    /// <summary>
    /// 解除日志服务事件订阅。
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _logService.EntriesChanged -= OnEntriesChanged;
    }

    partial void OnSelectedFilterChanged(string value)
    {
        RefreshLog();
    }

    [RelayCommand]
    private void ClearLog()
    {
        // The service raises EntriesChanged, which refreshes the text.
        _logService.Clear();
    }

    [RelayCommand]
    private void ExportLog()
    {
        var exportResult = _logExportService.TryExport(LogText);
        // A cancelled save dialog stays silent.
        if (exportResult.Cancelled)
        {
            return;
        }

        if (exportResult.Succeeded)
        {
            AppSnackbarService.Instance.ShowSuccess("导出日志", exportResult.Message);
        }
        else
        {
            AppSnackbarService.Instance.ShowError("导出日志", exportResult.Message);
        }
    }

    private void OnEntriesChanged(object? sender, EventArgs e)
    {
        // EntriesChanged is raised on the thread that wrote the entry, so the refresh is moved to
        // the UI thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            RefreshLog();
            return;
        }

        _ = dispatcher.InvokeAsync(RefreshLog);
    }

    private void RefreshLog()
    {
        // A refresh queued on the dispatcher before Dispose must not touch the page afterwards.
        if (_isDisposed)
        {
            return;
        }

        IsLogCollectionDisabled = !_logService.IsEnabled;
        LogText = _logService.BuildTextSnapshot(SelectedFilter);
        ScrollToLatestRequested?.Invoke(this, EventArgs.Empty);
    }
}
