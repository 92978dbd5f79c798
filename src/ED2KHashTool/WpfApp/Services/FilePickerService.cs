/*
 * Shows a multi-select dialog limited to existing files and returns their full paths, or an empty
 * array when cancelled.
 */
using Microsoft.Win32;

namespace ED2KHashTool.WpfApp.Services;

public sealed class FilePickerService
{
    public string[] PickFiles()
    {
        OpenFileDialog dialog = new()
        {
            Title = "选择需要计算 ED2K 的文件",
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return Array.Empty<string>();
        }

        return dialog.FileNames;
    }
}
