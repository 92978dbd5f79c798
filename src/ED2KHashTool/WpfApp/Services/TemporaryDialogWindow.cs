/*
 * Builds a small, fixed-size, screen-centered Fluent window, hidden from the taskbar, whose whole
 * content is one ContentDialogHost that callers use to show asynchronous dialogs.
 */
using Wpf.Ui.Controls;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 托管异步对话框的临时窗口。
/// </summary>
internal sealed class TemporaryDialogWindow : FluentWindow
{
    public ContentDialogHost DialogHost { get; } = new ContentDialogHost();

    public TemporaryDialogWindow(string title)
    {
        Title = title;
        Width = 520;
        Height = 260;
        MinWidth = 420;
        MinHeight = 220;
        ShowInTaskbar = false;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        WindowBackdropType = WindowBackdropType.Mica;
        WindowCornerPreference = WindowCornerPreference.Round;
        // Making the host the window's content lets dialogs shown through it appear inside this
        // window.
        Content = DialogHost;
    }
}
