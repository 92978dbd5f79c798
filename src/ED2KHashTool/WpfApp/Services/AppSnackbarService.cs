/*
 * Shows short toast messages through one shared WPF-UI snackbar presenter. Startup code must call
 * Configure with the window's presenter first; until then every message is dropped without error.
 * Calls can come from any thread: Show moves the work onto the application dispatcher when needed.
 * ShowCore then builds a snackbar with the chosen colour, icon and timeout.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace ED2KHashTool.WpfApp.Services;

public sealed class AppSnackbarService
{
    public static AppSnackbarService Instance { get; } = new();

    private SnackbarPresenter? _presenter;

    private AppSnackbarService()
    {
    }

    /// <summary>
    /// Later calls replace the presenter, so messages go to whichever presenter was configured
    /// last.
    /// </summary>
    public void Configure(SnackbarPresenter presenter)
    {
        _presenter = presenter;
    }

    public void ShowSuccess(string title, string message, int seconds = 2)
    {
        Show(title, message, ControlAppearance.Success, SymbolRegular.CheckmarkCircle20, seconds);
    }

    public void ShowInfo(string title, string message, int seconds = 2)
    {
        Show(title, message, ControlAppearance.Info, SymbolRegular.ArrowSync20, seconds);
    }

    public void ShowError(string title, string message, int seconds = 3)
    {
        Show(title, message, ControlAppearance.Danger, SymbolRegular.ErrorCircle20, seconds);
    }

    /// <summary>
    /// Without a running Application there is no dispatcher and the message is dropped. From a
    /// worker thread the call is queued with InvokeAsync and not awaited, so it returns before the
    /// snackbar appears.
    /// </summary>
    private void Show(string title, string message, ControlAppearance appearance, SymbolRegular icon, int seconds)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(
                () => ShowCore(title, message, appearance, icon, seconds),
                DispatcherPriority.Normal);
            return;
        }

        ShowCore(title, message, appearance, icon, seconds);
    }

    private void ShowCore(string title, string message, ControlAppearance appearance, SymbolRegular icon, int seconds)
    {
        if (_presenter == null || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var snackbar = new Snackbar(_presenter)
        {
            Title = title,
            Content = message,
            Appearance = appearance,
            Icon = new SymbolIcon(icon, 14, false),
            Timeout = TimeSpan.FromSeconds(Math.Max(1, seconds)),
            IsCloseButtonEnabled = false
        };

        snackbar.Show();
    }
}
