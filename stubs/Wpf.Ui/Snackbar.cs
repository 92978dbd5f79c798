// Stand-in for the unserved WPF-UI package: a snackbar shows its title and text in its presenter until its timeout.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Wpf.Ui.Controls;

public class SnackbarPresenter : Border
{
}

public class Snackbar
{
    private readonly SnackbarPresenter _presenter;

    public Snackbar(SnackbarPresenter presenter)
    {
        _presenter = presenter;
    }

    public string Title { get; set; } = string.Empty;

    public object? Content { get; set; }

    public ControlAppearance Appearance { get; set; }

    public UIElement? Icon { get; set; }

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(2);

    public bool IsCloseButtonEnabled { get; set; }

    public void Show()
    {
        var textPanel = new StackPanel();
        textPanel.Children.Add(new TextBlock { Text = Title, FontWeight = FontWeights.SemiBold });
        textPanel.Children.Add(new ContentPresenter { Content = Content });
        var row = new DockPanel();
        if (Icon is not null)
        {
            (Icon as FrameworkElement)?.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            row.Children.Add(Icon);
        }

        row.Children.Add(textPanel);
        if (IsCloseButtonEnabled)
        {
            var closeButton = new System.Windows.Controls.Button { Content = "\u00D7", Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(closeButton, Dock.Right);
            row.Children.Insert(0, closeButton);
            closeButton.Click += (_, _) => Hide(row);
        }

        _presenter.Margin = new Thickness(16);
        _presenter.Padding = new Thickness(12, 8, 12, 8);
        // Only Success and Danger get their own colours here. Every other appearance shares one
        // background.
        _presenter.Background = Appearance switch
        {
            ControlAppearance.Success => Brushes.Honeydew,
            ControlAppearance.Danger => Brushes.MistyRose,
            _ => Brushes.AliceBlue
        };
        // A new snackbar replaces the one shown at once. WPF-UI's presenter instead queues
        // snackbars and shows them in turn.
        _presenter.Child = row;

        var timer = new DispatcherTimer { Interval = Timeout };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Hide(row);
        };
        timer.Start();
    }

    private void Hide(UIElement shown)
    {
        // A newer snackbar may have replaced this one; it is left alone.
        if (ReferenceEquals(_presenter.Child, shown))
        {
            _presenter.Child = null;
            _presenter.Background = null;
        }
    }
}
