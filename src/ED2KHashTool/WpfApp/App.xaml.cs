using System.Windows;
using ED2KHashTool.WpfApp.Services;
using ED2KHashTool.WpfApp.ViewModels;

namespace ED2KHashTool.WpfApp;

/// <summary>
/// 程序入口：应用保存的主题后创建并显示主窗口。
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = new SettingsService().Load();
        // The palette is merged before the window is created, so its DynamicResource lookups
        // resolve from the first layout.
        ThemePaletteService.Instance.ApplyPreferredTheme(settings);

        var mainWindow = new MainWindow(new MainWindowViewModel());
        MainWindow = mainWindow;
        mainWindow.Show();
    }
}
