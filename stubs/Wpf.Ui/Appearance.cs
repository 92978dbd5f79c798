// Stand-in for the unserved WPF-UI package: the theme manager keeps the applied theme, with no Mica and no accent.
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark
}

public static class ApplicationThemeManager
{
    internal static ApplicationTheme AppliedTheme { get; private set; } = ApplicationTheme.Light;

    public static void Apply(ApplicationTheme theme, WindowBackdropType backdropType, bool updateAccent)
        => AppliedTheme = theme;
}
