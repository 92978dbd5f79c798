/*
 * Describes a partial change to a queue item: each Has flag says whether the paired value is
 * written, and a flagged null is still written, becoming an empty string for the texts. Merge
 * folds a pending update and a newer one into one, so several changes can be applied with a single
 * Apply. Apply writes only the flagged fields and then runs the reservation actions.
 */
using System;

namespace ED2KHashTool.WpfApp.Features.Queueing;

public sealed class HashQueueUiUpdate
{
    public required HashQueueCoreItem Item { get; init; }

    public bool HasStatusText { get; init; }

    public string? StatusText { get; init; }

    public bool HasProgressText { get; init; }

    public string? ProgressText { get; init; }

    public bool HasEd2kLink { get; init; }

    public string? Ed2kLink { get; init; }

    public bool HasElapsedMilliseconds { get; init; }

    public long? ElapsedMilliseconds { get; init; }

    public bool HasSpeedMbPerSecond { get; init; }

    public double? SpeedMbPerSecond { get; init; }

    public bool HasCompletedAt { get; init; }

    public DateTime? CompletedAt { get; init; }

    public bool HasIsRunning { get; init; }

    public bool? IsRunning { get; init; }

    public bool MarkCalculationFinished { get; init; }

    public bool ResetCalculationReservation { get; init; }

    /// <summary>
    /// Newer values win field by field, and the flags and actions are combined with OR. For
    /// example, an older update with status "A" and progress "10%" merged with a newer one carrying
    /// only "20%" keeps "A" and gives "20%". Item comes from the newer update.
    /// </summary>
    public HashQueueUiUpdate Merge(HashQueueUiUpdate newer)
    {
        return new HashQueueUiUpdate
        {
            Item = newer.Item,
            HasStatusText = HasStatusText || newer.HasStatusText,
            StatusText = newer.HasStatusText ? newer.StatusText : StatusText,
            HasProgressText = HasProgressText || newer.HasProgressText,
            ProgressText = newer.HasProgressText ? newer.ProgressText : ProgressText,
            HasEd2kLink = HasEd2kLink || newer.HasEd2kLink,
            Ed2kLink = newer.HasEd2kLink ? newer.Ed2kLink : Ed2kLink,
            HasElapsedMilliseconds = HasElapsedMilliseconds || newer.HasElapsedMilliseconds,
            ElapsedMilliseconds = newer.HasElapsedMilliseconds ? newer.ElapsedMilliseconds : ElapsedMilliseconds,
            HasSpeedMbPerSecond = HasSpeedMbPerSecond || newer.HasSpeedMbPerSecond,
            SpeedMbPerSecond = newer.HasSpeedMbPerSecond ? newer.SpeedMbPerSecond : SpeedMbPerSecond,
            HasCompletedAt = HasCompletedAt || newer.HasCompletedAt,
            CompletedAt = newer.HasCompletedAt ? newer.CompletedAt : CompletedAt,
            HasIsRunning = HasIsRunning || newer.HasIsRunning,
            IsRunning = newer.HasIsRunning ? newer.IsRunning : IsRunning,
            MarkCalculationFinished = MarkCalculationFinished || newer.MarkCalculationFinished,
            ResetCalculationReservation = ResetCalculationReservation || newer.ResetCalculationReservation
        };
    }

    public void Apply()
    {
        // Unlike the other fields, a flagged null IsRunning is ignored and the item keeps its
        // current value.
        if (HasIsRunning && IsRunning.HasValue)
        {
            Item.IsRunning = IsRunning.Value;
        }

        if (HasStatusText)
        {
            Item.StatusText = StatusText ?? string.Empty;
        }

        if (HasProgressText)
        {
            Item.ProgressText = ProgressText ?? string.Empty;
        }

        if (HasElapsedMilliseconds)
        {
            Item.ElapsedMilliseconds = ElapsedMilliseconds;
        }

        if (HasSpeedMbPerSecond)
        {
            Item.SpeedMbPerSecond = SpeedMbPerSecond;
        }

        if (HasCompletedAt)
        {
            Item.CompletedAt = CompletedAt;
        }

        if (HasEd2kLink)
        {
            Item.Ed2kLink = Ed2kLink;
        }

        // The reset runs before the finish, so an update that carries both leaves the item in
        // state 2, finished.
        if (ResetCalculationReservation)
        {
            Item.ResetCalculationReservation();
        }

        if (MarkCalculationFinished)
        {
            Item.MarkCalculationFinished();
        }
    }
}
