/*
 * Holds the app-wide theme. ApplyTheme turns a preference string into light or dark and swaps the
 * palette dictionary among the application's merged resources. It then applies the WPF-UI theme
 * with a Mica backdrop, stores the result and raises ThemeChanged. TryGetPaletteBrushColor reads
 * brush colours back from the loaded palette and falls back to application-level resources.
 */
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace ED2KHashTool.WpfApp.Services;

public sealed class ThemePaletteService
{
    private const string DarkPalettePath = "Styles/Palette.Dark.xaml";
    private const string LightPalettePath = "Styles/Palette.Light.xaml";

    private ThemePaletteService()
    {
    }

    /// <summary>
    /// The private constructor makes this the only instance, so all callers share one theme state.
    /// </summary>
    public static ThemePaletteService Instance { get; } = new();

    public event Action? ThemeChanged;

    /// <summary>
    /// Stays Light until ApplyTheme first runs, whatever the saved preference is.
    /// </summary>
    public ApplicationTheme CurrentTheme { get; private set; } = ApplicationTheme.Light;

    public void ApplyPreferredTheme(ED2K_Hash_Tool.Features.Core.AppSettings settings)
        => ApplyTheme(settings.PreferredAppTheme);

    public void ApplyTheme(string preferredTheme)
    {
        var resolvedTheme = ResolveTheme(preferredTheme);
        ReplacePaletteDictionary(resolvedTheme);
        ApplicationThemeManager.Apply(resolvedTheme, WindowBackdropType.Mica, updateAccent: true);

        // The theme is recorded only after both resource steps complete, so ThemeChanged handlers
        // read the new value.
        CurrentTheme = resolvedTheme;
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// 查找当前主题色板中指定 Key 的颜色值，找不到时在应用资源里查找
    /// </summary>
    public bool TryGetPaletteBrushColor(string resourceKey, out System.Windows.Media.Color color)
    {
        color = default;
        var resources = System.Windows.Application.Current?.Resources;
        if (resources is null)
        {
            return false;
        }

        var collection = resources.MergedDictionaries;
        // Scanning from the end finds the most recently merged palette first, and that is the one
        // whose keys WPF resolves.
        for (var i = collection.Count - 1; i >= 0; i--)
        {
            if (collection[i] is System.Windows.ResourceDictionary dict
                && IsPaletteDictionary(dict.Source?.OriginalString)
                && dict[resourceKey] is System.Windows.Media.SolidColorBrush brush)
            {
                color = brush.Color;
                return true;
            }
        }

        // Only a SolidColorBrush counts. Any other resource type under the key leads to false.
        if (resources.Contains(resourceKey)
            && resources[resourceKey] is System.Windows.Media.SolidColorBrush globalBrush)
        {
            color = globalBrush.Color;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only "Light", in any letter case, selects light. Null, empty or any other text, such as
    /// "System", gives dark.
    /// </summary>
    private static ApplicationTheme ResolveTheme(string? preferredTheme)
        => string.Equals(preferredTheme, "Light", StringComparison.OrdinalIgnoreCase)
            ? ApplicationTheme.Light
            : ApplicationTheme.Dark;

    private static void ReplacePaletteDictionary(ApplicationTheme theme)
    {
        var resources = System.Windows.Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        var collection = resources.MergedDictionaries;
        var palettePath = theme == ApplicationTheme.Light
            ? LightPalettePath
            : DarkPalettePath;

        // Walks backwards so that RemoveAt does not shift entries still to be checked. All three
        // palette file names are removed, including the plain Styles/Palette.xaml.
        for (var i = collection.Count - 1; i >= 0; i--)
        {
            var source = collection[i].Source?.OriginalString;
            if (string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            if (source.EndsWith(DarkPalettePath, StringComparison.OrdinalIgnoreCase)
                || source.EndsWith(LightPalettePath, StringComparison.OrdinalIgnoreCase)
                || source.EndsWith("Styles/Palette.xaml", StringComparison.OrdinalIgnoreCase))
            {
                collection.RemoveAt(i);
            }
        }

        // Inserting at Count appends the new palette last, so its keys override earlier merged
        // dictionaries.
        collection.Insert(collection.Count, new ResourceDictionary
        {
            Source = new Uri(palettePath, UriKind.Relative)
        });
    }

    private static bool IsPaletteDictionary(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        return source.EndsWith(DarkPalettePath, StringComparison.OrdinalIgnoreCase)
               || source.EndsWith(LightPalettePath, StringComparison.OrdinalIgnoreCase)
               || source.EndsWith("Styles/Palette.xaml", StringComparison.OrdinalIgnoreCase);
    }
}
