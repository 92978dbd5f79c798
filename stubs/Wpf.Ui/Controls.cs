// Stand-in for the unserved WPF-UI package: the plain controls and enums the program uses.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None,
    Mica
}

public enum WindowCornerPreference
{
    Default,
    Round
}

public enum ControlAppearance
{
    Secondary,
    Primary,
    Info,
    Success,
    Danger
}

public enum ContentDialogResult
{
    None,
    Primary
}

public enum SymbolRegular
{
    WeatherMoon24,
    WeatherSunny24,
    PanelLeftContract24,
    PanelLeftExpand24,
    CheckmarkCircle20,
    ArrowSync20,
    ErrorCircle20
}

public class FluentWindow : Window
{
    /// <summary>
    /// These values are only stored. This stub applies no backdrop or corner style, unlike WPF-UI's
    /// FluentWindow, which applies them to the window.
    /// </summary>
    public WindowBackdropType WindowBackdropType { get; set; }

    public WindowCornerPreference WindowCornerPreference { get; set; }
}

public class Button : System.Windows.Controls.Button
{
    private ControlAppearance _appearance;

    public ControlAppearance Appearance
    {
        get => _appearance;
        set
        {
            _appearance = value;
            FontWeight = value == ControlAppearance.Primary ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }
}

/// <summary>
/// Shows a plain Unicode glyph for its symbol.
/// </summary>
public class SymbolIcon : TextBlock
{
    private SymbolRegular _symbol;

    public SymbolIcon()
    {
        Symbol = default;
    }

    /// <summary>
    /// The filled argument is ignored here. WPF-UI's SymbolIcon uses it to pick the filled glyph.
    /// </summary>
    public SymbolIcon(SymbolRegular symbol, double fontSize, bool filled)
    {
        Symbol = symbol;
        FontSize = fontSize;
    }

    public SymbolRegular Symbol
    {
        get => _symbol;
        set
        {
            _symbol = value;
            Text = value switch
            {
                SymbolRegular.WeatherMoon24 => "\u263E",
                SymbolRegular.WeatherSunny24 => "\u2600",
                SymbolRegular.PanelLeftContract24 => "\u00AB",
                SymbolRegular.PanelLeftExpand24 => "\u00BB",
                SymbolRegular.CheckmarkCircle20 => "\u2714",
                SymbolRegular.ArrowSync20 => "\u27F3",
                _ => "\u26A0"
            };
        }
    }
}

/// <summary>
/// Marks where dialogs are hosted; the dialog service finds its window through it.
/// </summary>
public class ContentDialogHost : ContentPresenter
{
}
