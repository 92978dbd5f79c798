using System.Diagnostics;
using System.IO;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 封装外部程序启动调用，如打开资源管理器或网页应用。
/// </summary>
public sealed class ShellLaunchService
{
    /// <summary>
    /// 触发 Shell 默认程序打开指定目录或 URL 地址。
    /// </summary>
    /// <param name="path">预打开的路径或 URL 地址。</param>
    /// <returns>是否成功发起了进程。</returns>
    public bool TryOpenPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 打开文件所在目录并选中该文件；若仅有目录路径，则直接打开该目录。
    /// </summary>
    /// <param name="filePath">文件路径或目录路径。</param>
    /// <returns>是否成功发起了进程。</returns>
    public bool TryOpenContainingFolder(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // Environment variables are expanded, so "%USERPROFILE%\a.txt" resolves before the
        // existence checks.
        var normalized = Environment.ExpandEnvironmentVariables(filePath.Trim());
        try
        {
            // For an existing file, Explorer opens with it selected; the path is quoted so spaces
            // survive the argument.
            if (File.Exists(normalized))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{normalized}\"",
                    UseShellExecute = true
                });
                return true;
            }

            // An existing directory is opened itself. For a missing file its parent folder is
            // opened if it exists; a path with no parent yields false.
            var directory = Directory.Exists(normalized) ? normalized : Path.GetDirectoryName(normalized);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return false;
            }

            return TryOpenPath(directory);
        }
        catch
        {
            return false;
        }
    }

    public bool TryOpenUrl(string url)
        => TryOpenPath(url);
}
