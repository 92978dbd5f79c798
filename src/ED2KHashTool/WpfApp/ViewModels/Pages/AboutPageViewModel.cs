using CommunityToolkit.Mvvm.ComponentModel;
using ED2KHashTool.WpfApp.Models;
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.ViewModels.Pages;

/// <summary>
/// 关于页状态对象，提供关于页展示的全部内容。
/// </summary>
public sealed class AboutPageViewModel : ObservableObject
{
    /// <summary>
    /// The content is loaded once per view model and does not change afterwards.
    /// </summary>
    public AboutPageContent Content { get; } = new AboutPageContentService().Load();
}
