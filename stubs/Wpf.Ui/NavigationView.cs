// Stand-in for the unserved WPF-UI package: a navigation pane of items beside a frame that shows the chosen page.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Wpf.Ui.Controls;

public enum NavigationViewPaneDisplayMode
{
    Left,
    LeftFluent
}

public class NavigationView : ContentControl
{
    private readonly StackPanel _menuPanel = new();
    private readonly StackPanel _footerPanel = new();
    private readonly DockPanel _pane = new();
    private readonly NavigationViewContentPresenter _presenter = new();
    private bool _isPaneOpen = true;
    private double _openPaneLength = 220;
    private double _compactPaneLength = 48;

    public NavigationView()
    {
        DockPanel.SetDock(_footerPanel, Dock.Bottom);
        _pane.Children.Add(_footerPanel);
        _pane.Children.Add(_menuPanel);
        var root = new DockPanel();
        DockPanel.SetDock(_pane, Dock.Left);
        root.Children.Add(_pane);
        root.Children.Add(_presenter);
        Content = root;
        // Only added items are handled. Removing items or clearing either collection leaves their
        // buttons in the pane, unlike WPF-UI, whose pane follows its collections.
        MenuItems.CollectionChanged += (_, e) => AddItems(_menuPanel, e);
        FooterMenuItems.CollectionChanged += (_, e) => AddItems(_footerPanel, e);
        UpdatePaneWidth();
    }

    public ObservableCollection<object> MenuItems { get; } = new();

    public ObservableCollection<object> FooterMenuItems { get; } = new();

    public NavigationViewPaneDisplayMode PaneDisplayMode { get; set; }

    /// <summary>
    /// PaneDisplayMode and IsPaneToggleVisible are stored but change nothing in this stub. WPF-UI
    /// uses them to lay out the pane and show its toggle button.
    /// </summary>
    public bool IsPaneToggleVisible { get; set; }

    public bool IsPaneOpen
    {
        get => _isPaneOpen;
        set
        {
            _isPaneOpen = value;
            UpdatePaneWidth();
        }
    }

    public double OpenPaneLength
    {
        get => _openPaneLength;
        set
        {
            _openPaneLength = value;
            UpdatePaneWidth();
        }
    }

    public double CompactPaneLength
    {
        get => _compactPaneLength;
        set
        {
            _compactPaneLength = value;
            UpdatePaneWidth();
        }
    }

    /// <summary>
    /// Shows a new instance of the page type in the frame.
    /// </summary>
    public bool Navigate(Type pageType, object? dataContext)
    {
        if (Activator.CreateInstance(pageType) is not FrameworkElement page)
        {
            return false;
        }

        if (dataContext is not null)
        {
            page.DataContext = dataContext;
        }

        return _presenter.Navigate(page);
    }

    private void AddItems(Panel panel, NotifyCollectionChangedEventArgs e)
    {
        foreach (var item in e.NewItems ?? Array.Empty<object>())
        {
            if (item is NavigationViewItem navigationItem)
            {
                navigationItem.Owner = this;
                // The plain Button style sets its own foreground; the items follow the pane's, as
                // the library's items follow its theme.
                navigationItem.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
            }

            if (item is UIElement element)
            {
                panel.Children.Add(element);
            }
        }
    }

    private void UpdatePaneWidth()
        => _pane.Width = IsPaneOpen ? OpenPaneLength : CompactPaneLength;
}

public class NavigationViewItem : System.Windows.Controls.Button
{
    private static readonly ControlTemplate ItemTemplate = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
        "<Border Background='{TemplateBinding Background}' Padding='8,6'><StackPanel Orientation='Horizontal'>" +
        "<ContentPresenter Margin='0,0,8,0' VerticalAlignment='Center' Content='{Binding Icon, RelativeSource={RelativeSource TemplatedParent}}' />" +
        "<ContentPresenter VerticalAlignment='Center' /></StackPanel></Border></ControlTemplate>");

    public NavigationViewItem()
    {
        Template = ItemTemplate;
        Background = System.Windows.Media.Brushes.Transparent;
        HorizontalContentAlignment = HorizontalAlignment.Left;
    }

    public Type? TargetPageType { get; set; }

    public object? Icon { get; set; }

    internal NavigationView? Owner { get; set; }

    protected override void OnClick()
    {
        base.OnClick();
        if (TargetPageType is not null)
        {
            Owner?.Navigate(TargetPageType, null);
        }
    }
}

/// <summary>
/// The frame that shows pages; it keeps no back history.
/// </summary>
public class NavigationViewContentPresenter : Frame
{
    public static readonly DependencyProperty IsDynamicScrollViewerEnabledProperty = DependencyProperty.Register(
        nameof(IsDynamicScrollViewerEnabled),
        typeof(bool),
        typeof(NavigationViewContentPresenter),
        new PropertyMetadata(false));

    public NavigationViewContentPresenter()
    {
        NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden;
        JournalOwnership = System.Windows.Navigation.JournalOwnership.OwnsJournal;
        Navigated += (_, _) =>
        {
            while (NavigationService.RemoveBackEntry() is not null)
            {
            }
        };
    }

    /// <summary>
    /// Registered but read by nothing, so this stub never wraps pages in a scroll viewer. In WPF-UI
    /// this property controls that scroll viewer.
    /// </summary>
    public bool IsDynamicScrollViewerEnabled
    {
        get => (bool)GetValue(IsDynamicScrollViewerEnabledProperty);
        set => SetValue(IsDynamicScrollViewerEnabledProperty, value);
    }
}
