/*
 * Creates the calculator page view model lazily on first access and hands the same instance to
 * every caller.
 */
using ED2KHashTool.WpfApp.ViewModels.Pages;

namespace ED2KHashTool.WpfApp.Services;

public static class HashCalculatorPageState
{
    private static readonly Lazy<HashCalculatorPageViewModel> SharedViewModelFactory = new(() => new HashCalculatorPageViewModel());

    public static HashCalculatorPageViewModel SharedViewModel => SharedViewModelFactory.Value;
}
