using CommunityToolkit.Mvvm.ComponentModel;

namespace ED2KHashTool.WpfApp.ViewModels;

/// <summary>
/// 主窗口的数据上下文；窗口不读取它的任何成员。
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
}
