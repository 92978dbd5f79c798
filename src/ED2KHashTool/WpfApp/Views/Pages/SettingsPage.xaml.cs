/*
 * Code-behind that gives the settings page its own SettingsPageViewModel as DataContext and keeps
 * a typed reference to it, so the Unloaded handler can reach it without casting.
 */
using System.Windows;
using System.Windows.Controls;
using ED2KHashTool.WpfApp.ViewModels.Pages;

namespace ED2KHashTool.WpfApp.Views.Pages;

/// <summary>
/// 软件设置页。
/// 负责展示与编辑应用设置。
/// </summary>
public partial class SettingsPage : Page
{
    /// <summary>
    /// 当前页面绑定的软件设置页状态对象。
    /// </summary>
    private readonly SettingsPageViewModel _viewModel;

    /// <summary>
    /// 初始化页面并关联软件设置页状态对象。
    /// </summary>
    public SettingsPage()
    {
        InitializeComponent();
        _viewModel = new SettingsPageViewModel();
        DataContext = _viewModel;
        // Without this subscription, a change still waiting on the debounce when the user leaves
        // the page is only written if the delay runs out later.
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// 页面卸载时立即写入尚在防抖等待中的设置。
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _viewModel.FlushPendingSave();
    }
}
