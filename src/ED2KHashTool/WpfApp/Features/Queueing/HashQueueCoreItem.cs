/*
 * Holds one queue row's file identity, its calculation result and an interlocked reservation
 * state. The state is 0 free, 1 reserved or 2 finished. Reserving moves only from 0 to 1, so a
 * finished or already reserved item cannot be claimed twice, and only a reset makes it free again.
 * FileSizeBytes and ProgressText read and write FileSize and GridProgressText.
 */
using System;
using System.Threading;
using ED2K_Hash_Tool.Features.Core;

namespace ED2KHashTool.WpfApp.Features.Queueing;

public sealed class HashQueueCoreItem
{
    private int _calculationState;

    public HashQueueCoreItem(string filePath, string displayName, long fileSize, DateTime sourceLastWriteUtc, int rowIndex)
    {
        FilePath = filePath;
        DisplayName = displayName;
        FileSize = fileSize;
        SourceLastWriteUtc = sourceLastWriteUtc;
        RowIndex = rowIndex;
        StatusText = "待计算";
        GridProgressText = "待计算";
    }

    public string FilePath { get; }

    public string DisplayName { get; }

    /// <summary>
    /// Gives the link when one is set and the display name otherwise.
    /// </summary>
    public string FileName => string.IsNullOrWhiteSpace(Ed2kLink) ? DisplayName : Ed2kLink!;

    public long FileSize { get; set; }

    public long FileSizeBytes
    {
        get => FileSize;
        set => FileSize = value;
    }

    public string FileSizeText => FileSizeFormatter.ToHumanReadable(FileSize);

    public DateTime SourceLastWriteUtc { get; set; }

    public int RowIndex { get; set; }

    public string? Ed2kLink { get; set; }

    public string StatusText { get; set; } = "待计算";

    public string GridProgressText { get; set; } = "待计算";

    public string ProgressText
    {
        get => GridProgressText;
        set => GridProgressText = value;
    }

    public long? ElapsedMilliseconds { get; set; }

    public string ElapsedText => ElapsedMilliseconds.HasValue ? $"{ElapsedMilliseconds.GetValueOrDefault()} ms" : string.Empty;

    public double? SpeedMbPerSecond { get; set; }

    public DateTime? CompletedAt { get; set; }

    public bool IsRunning { get; set; }

    public bool HasResult => !string.IsNullOrWhiteSpace(Ed2kLink);

    /// <summary>
    /// True only for the caller that moves the state from 0 to 1.
    /// </summary>
    public bool TryReserveForCalculation() => Interlocked.CompareExchange(ref _calculationState, 1, 0) == 0;

    public void MarkCalculationFinished() => Interlocked.Exchange(ref _calculationState, 2);

    public void ResetCalculationReservation() => Interlocked.Exchange(ref _calculationState, 0);

    /// <summary>
    /// Clears the result and frees the reservation so the item can be reserved and hashed again.
    /// The given text becomes both the status and the progress text.
    /// </summary>
    public void ResetForRecalculation(string statusText = "待计算")
    {
        ResetCalculationReservation();
        Ed2kLink = null;
        StatusText = statusText;
        GridProgressText = statusText;
        ElapsedMilliseconds = null;
        SpeedMbPerSecond = null;
        CompletedAt = null;
        IsRunning = false;
    }
}
