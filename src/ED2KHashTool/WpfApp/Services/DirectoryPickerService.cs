/*
 * Shows a folder picker for the auto-export directory and returns the chosen path, or null on
 * cancel.
 */
using Microsoft.Win32;
using System.IO;

namespace ED2KHashTool.WpfApp.Services;

public sealed class DirectoryPickerService
{
    public string? PickFolder(string? initialDirectory = null)
    {
        // A null or nonexistent initial directory falls back to the application base directory.
        OpenFolderDialog dialog = new()
        {
            Title = "选择自动导出目录",
            InitialDirectory = Directory.Exists(initialDirectory)
                ? initialDirectory
                : AppContext.BaseDirectory
        };

        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        return dialog.FolderName;
    }
}
