/*
 * Formats a byte count in 1024 steps from B to PB with at most two decimals, treating negatives as
 * 0; for example, 1,536 gives "1.5 KB".
 */
using System;

namespace ED2KHashTool.WpfApp.Features.ResourceManager;

internal static class ResourceSizeFormatter
{
    public static string Format(long sizeBytes)
    {
        var value = (double)Math.Max(0, sizeBytes);
        var units = new[] { "B", "KB", "MB", "GB", "TB", "PB" };
        var unitIndex = 0;

        while (value >= 1024d && unitIndex < units.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }
}
