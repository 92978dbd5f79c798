/*
 * Shows modal info, error and confirmation dialogs from any thread by marshalling onto the
 * application dispatcher. The single instance is given a host element through Configure. Each
 * dialog is owned by that host's window when it is visible, or else by a temporary window opened
 * just for the dialog and closed afterwards. Without a running application the call completes at
 * once with ContentDialogResult.None.
 */
using System.Windows;
using ED2KHashTool.WpfApp.Views.Windows;
using Wpf.Ui.Controls;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 统一弹出提示与确认对话框。对话框归属于配置的宿主所在窗口；该窗口未显示时改用临时窗口承载。
/// </summary>
public sealed class AppDialogService
{
    public static AppDialogService Instance { get; } = new();

    private ContentDialogHost? _host;

    private AppDialogService()
    {
    }

    public void Configure(ContentDialogHost host)
    {
        _host = host;
    }

    public Task ShowInfoAsync(string title, string message)
        => ShowAsync(title, message, "确定", string.Empty);

    public Task ShowErrorAsync(string title, string message)
        => ShowAsync(title, message, "确定", string.Empty);

    public async Task<bool> ShowConfirmationAsync(string title, string message, string primaryButtonText, string closeButtonText)
        => await ShowAsync(title, message, primaryButtonText, closeButtonText) == ContentDialogResult.Primary;

    private Task<ContentDialogResult> ShowAsync(string title, string message, string primaryButtonText, string closeButtonText)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no running Application, for example during shutdown, nothing can be shown.
        if (dispatcher is null)
        {
            return Task.FromResult(ContentDialogResult.None);
        }

        // InvokeAsync runs the modal dialog on the UI thread and hands back a task the caller can
        // await from any thread.
        return dispatcher.InvokeAsync(() => ShowCore(title, message, primaryButtonText, closeButtonText)).Task;
    }

    private ContentDialogResult ShowCore(string title, string message, string primaryButtonText, string closeButtonText)
    {
        var owner = _host is null ? null : Window.GetWindow(_host);
        TemporaryDialogWindow? temporaryWindow = null;
        // Matches both a missing owner and one that is not currently visible.
        if (owner is not { IsVisible: true })
        {
            // A hidden main window (for example in the tray) cannot own a dialog.
            temporaryWindow = new TemporaryDialogWindow(title);
            temporaryWindow.Show();
            owner = temporaryWindow;
        }

        try
        {
            var dialog = new AppDialogWindow(title, message, primaryButtonText, closeButtonText, owner);
            dialog.ShowDialog();
            return dialog.Result;
        }
        finally
        {
            // Runs even if the dialog throws, so no temporary window is left open.
            temporaryWindow?.Close();
        }
    }
}
