/*
 * Divides a byte count by 1024 until it is below 1024 or reaches PB, with two decimals, so 1536
 * gives "1.50 KB" and a negative count gives "0 B".
 */
namespace ED2K_Hash_Tool.Features.Core;

public static class FileSizeFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    public static string ToHumanReadable(long bytes)
    {
        if (bytes < 0)
        {
            return "0 B";
        }

        double value = bytes;
        var unitIndex = 0;

        while (value >= 1024D && unitIndex < Units.Length - 1)
        {
            value /= 1024D;
            unitIndex++;
        }

        return $"{value:F2} {Units[unitIndex]}";
    }
}
