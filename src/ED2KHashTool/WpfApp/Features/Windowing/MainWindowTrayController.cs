/*
 * Decides on each close of the main window whether to really close it or to hide it behind a
 * notification-area icon. Attach hooks Closing and Closed, and Closing reads the minimise-to-tray
 * setting fresh each time. The icon and its show and exit menu are built on the first hide and
 * then reused. The exit item sets a flag and closes the window, so Closing lets it through; Closed
 * then disposes the icon and shuts the application down.
 */
using System.ComponentModel;
using System.Windows;
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.Features.Windowing;

/// <summary>
/// 按“关闭时最小化到托盘”设置处理主窗口的关闭：开启时隐藏到托盘图标，关闭时直接退出程序。
/// </summary>
public sealed class MainWindowTrayController
{
    private readonly MainWindow _window;
    private readonly SettingsService _settingsService;
    private readonly ApplicationLogService _logService;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    /// <summary>
    /// Set only by the tray menu's exit and never cleared, since that close is final.
    /// </summary>
    private bool _isExitRequested;

    public MainWindowTrayController(MainWindow window, SettingsService settingsService, ApplicationLogService logService)
    {
        _window = window;
        _settingsService = settingsService;
        _logService = logService;
    }

    /// <summary>
    /// 接管主窗口的关闭事件。
    /// </summary>
    public void Attach()
    {
        _window.Closing += Window_Closing;
        _window.Closed += Window_Closed;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The setting is read on every close, so a change on the settings page applies at once.
        // The tray menu's exit always closes for real.
        if (_isExitRequested || !_settingsService.Load().MinimizeToTrayOnClose)
        {
            _logService.Append("信息", "主窗口已关闭，程序退出。");
            return;
        }

        // Cancelling keeps the window object alive so it can be shown again from the tray.
        e.Cancel = true;
        _window.Hide();
        EnsureNotifyIcon().Visible = true;
        _logService.Append("信息", "主窗口已最小化到托盘。");
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Disposed here, otherwise the icon stays in the notification area after the process ends.
        _notifyIcon?.Dispose();
        _notifyIcon = null;
        System.Windows.Application.Current?.Shutdown();
    }

    private System.Windows.Forms.NotifyIcon EnsureNotifyIcon()
    {
        if (_notifyIcon is not null)
        {
            return _notifyIcon;
        }

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, (_, _) => ShowWindow());
        menu.Items.Add("退出", null, (_, _) => ExitApplication());
        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "ED2K Hash Tool",
            ContextMenuStrip = menu
        };
        // Double-clicking the icon does the same as the show menu item.
        _notifyIcon.DoubleClick += (_, _) => ShowWindow();
        return _notifyIcon;
    }

    private void ShowWindow()
    {
        _window.Show();
        // Show alone leaves a minimised window minimised, so its state is reset before activating
        // it.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
        }

        _logService.Append("信息", "已从托盘恢复主窗口。");
    }

    private void ExitApplication()
    {
        _isExitRequested = true;
        // Goes back through Window_Closing, which now lets the close proceed because the flag is
        // set.
        _window.Close();
    }
}
