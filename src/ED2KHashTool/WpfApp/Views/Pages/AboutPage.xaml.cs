/*
 * Code-behind for the about page: once the XAML tree is built, the page gets a new view model of
 * its own as its data context.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ED2KHashTool.WpfApp.Features.UI;
using ED2KHashTool.WpfApp.ViewModels.Pages;

namespace ED2KHashTool.WpfApp.Views.Pages;

/// <summary>
/// 关于页。
/// </summary>
public partial class AboutPage : Page
{
    /// <summary>
    /// 初始化页面并关联关于页状态对象。
    /// </summary>
    public AboutPage()
    {
        InitializeComponent();
        DataContext = new AboutPageViewModel();
    }
}
