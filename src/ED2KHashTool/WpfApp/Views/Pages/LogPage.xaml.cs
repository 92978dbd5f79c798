using System.Windows;
using System.Windows.Controls;
using ED2KHashTool.WpfApp.ViewModels.Pages;

namespace ED2KHashTool.WpfApp.Views.Pages;

/// <summary>
/// 日志页。
/// 负责实时展示系统操作与运行日志。
/// </summary>
public partial class LogPage : Page
{
    /// <summary>
    /// 当前页面绑定的日志页状态对象。
    /// </summary>
    private LogPageViewModel _viewModel;

    private bool _isUnloaded;

    /// <summary>
    /// 初始化页面并关联日志页状态对象。
    /// 并将滚动请求转发到日志输出框。
    /// </summary>
    public LogPage()
    {
        InitializeComponent();
        _viewModel = new LogPageViewModel();
        DataContext = _viewModel;
        _viewModel.ScrollToLatestRequested += OnScrollToLatestRequested;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// 同一页面实例再次显示时，换上新的日志页状态对象并重新绑定滚动请求。
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The first load keeps the view model made in the constructor; the one disposed at Unloaded
        // cannot be used again.
        if (!_isUnloaded)
        {
            return;
        }

        _isUnloaded = false;
        _viewModel = new LogPageViewModel();
        DataContext = _viewModel;
        _viewModel.ScrollToLatestRequested += OnScrollToLatestRequested;
    }

    /// <summary>
    /// 页面卸载时解除事件绑定并释放日志页视图状态对象。
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Detached before Dispose so no scroll request reaches this page afterwards.
        _viewModel.ScrollToLatestRequested -= OnScrollToLatestRequested;
        _viewModel.Dispose();
        _isUnloaded = true;
    }

    /// <summary>
    /// 日志输出框滚动到最新位置。
    /// </summary>
    private void OnScrollToLatestRequested(object? sender, EventArgs e)
    {
        // An empty log has nothing to scroll to.
        if (string.IsNullOrEmpty(LogTextBox.Text))
        {
            return;
        }

        LogTextBox.ScrollToEnd();
    }
}
