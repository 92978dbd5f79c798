/*
 * Code-behind for the history page: each page instance creates its own view model, sets it as data
 * context, then binds the virtualized grid host to it and activates the host.
 */
using System.Windows;
using System.Windows.Controls;
using ED2KHashTool.WpfApp.Features.HybridGrid;
using ED2KHashTool.WpfApp.ViewModels.Pages;

namespace ED2KHashTool.WpfApp.Views.Pages;

/// <summary>
/// 历史记录页。
/// 负责展示历史记录、处理页面交互事件。
/// </summary>
public partial class HistoryPage : Page
{
    /// <summary>
    /// 当前页面绑定的历史记录页状态对象。
    /// </summary>
    private HistoryPageViewModel ViewModel =>
        (HistoryPageViewModel)DataContext;

    /// <summary>
    /// 初始化页面并关联历史记录页状态对象。
    /// 同时挂载虚拟化网格宿主。
    /// </summary>
    public HistoryPage()
    {
        InitializeComponent();
        DataContext = new HistoryPageViewModel();
        HistoryVirtualGridHost.Bind(ViewModel);
        HistoryVirtualGridHost.ActivateHost();
    }
}
