/*
 * Code-behind that makes its own ResourceManagerPageViewModel the DataContext, reloads the
 * resource library each time the page's Loaded event fires, and passes the DataGrid's current
 * multi-selection to that view model as Ed2kResourceItem values on every selection change.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ED2KHashTool.WpfApp.Models.ResourceManager;
using ED2KHashTool.WpfApp.ViewModels.Pages;

namespace ED2KHashTool.WpfApp.Views.Pages;

/// <summary>
/// 资源管理页。
/// 负责展示资源库、把列表的多选结果交给页面状态对象。
/// </summary>
public partial class ResourceManagerPage : Page
{
    /// <summary>
    /// 当前页面绑定的资源管理页状态对象。
    /// </summary>
    private ResourceManagerPageViewModel ViewModel =>
        (ResourceManagerPageViewModel)DataContext;

    public ResourceManagerPage()
    {
        InitializeComponent();
        // The ViewModel property casts DataContext, so the handlers below only work while
        // DataContext stays this view model type; any other value makes them throw
        // InvalidCastException.
        DataContext = new ResourceManagerPageViewModel();
    }

    /// <summary>页面展示时读取资源库。</summary>
    private async void ResourceManagerPage_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.ReloadAsync();
    }

    /// <summary>DataGrid 的多选结果不能直接绑定，这里转交给页面状态对象。</summary>
    private void ResourceDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ViewModel.UpdateSelection(ResourceDataGrid.SelectedItems.Cast<Ed2kResourceItem>());
    }
}
