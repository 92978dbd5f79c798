/*
 * Code-behind for the hash queue page. It binds the page to a view model, hosts a virtualized grid
 * over it, and queues dropped paths. It also tells the view model whether the page is showing. At
 * runtime the view model comes from a shared static holder, so queue state outlives each page
 * instance. In the designer a new view model is made instead and no Loaded or Unloaded handlers
 * are attached.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ED2KHashTool.WpfApp.Features.HybridGrid;
using ED2KHashTool.WpfApp.ViewModels.Pages;

namespace ED2KHashTool.WpfApp.Views.Pages;

/// <summary>
/// 哈希计算页。
/// 负责作业队列界面与页面事件绑定。
/// </summary>
public partial class HashCalculatorPage : Page
{
    /// <summary>
    /// 当前页面绑定的哈希计算页状态对象。
    /// </summary>
    private HashCalculatorPageViewModel ViewModel =>
        (HashCalculatorPageViewModel)DataContext;

    /// <summary>
    /// 初始化页面并关联哈希计算页状态对象。
    /// 运行时复用全局单例避免页面切换丢失进度。
    /// </summary>
    public HashCalculatorPage()
    {
        InitializeComponent();
        // DataContext has to be set before Bind, because the ViewModel property gets its value by
        // casting DataContext.
        DataContext = DesignerProperties.GetIsInDesignMode(this)
            ? new HashCalculatorPageViewModel()
            : ED2KHashTool.WpfApp.Services.HashCalculatorPageState.SharedViewModel;
        QueueVirtualGridHost.Bind(ViewModel);
        QueueVirtualGridHost.ActivateHost();
        if (!DesignerProperties.GetIsInDesignMode(this))
        {
            Loaded += HashCalculatorPage_Loaded;
            Unloaded += HashCalculatorPage_Unloaded;
        }
    }

    /// <summary>允许拖放文件与文件夹到队列。</summary>
    private void QueueDropZone_OnDragOver(object sender, DragEventArgs e)
    {
        // Only drags that carry a file drop list are offered a copy effect; anything else is
        // refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>将拖放到页面的本地路径加入队列。</summary>
    private void QueueDropZone_OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            // The task from AddPathsAsync is discarded, so the drop handler returns without
            // waiting for the paths to be queued.
            _ = ViewModel.AddPathsAsync(paths);
        }
    }

    /// <summary>页面展示时激活视觉态计算调度。</summary>
    private void HashCalculatorPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Binding and activation run again on every load, because the same shared view model can
        // be shown by a page that was unloaded and loaded again.
        QueueVirtualGridHost.Bind(ViewModel);
        QueueVirtualGridHost.ActivateHost();
        ViewModel.SetPageActive(true);
    }

    /// <summary>页面隐藏时让虚拟化视口静默。</summary>
    private void HashCalculatorPage_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.SetPageActive(false);
    }
}
