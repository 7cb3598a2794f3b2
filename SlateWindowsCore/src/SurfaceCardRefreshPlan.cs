namespace Slate.Windows.Core;

/// <summary>
/// Computes incremental card deltas between two record-id sets.
/// </summary>
public static class SurfaceCardRefreshPlan
{
    /// <summary>
    /// Diff between <paramref name="previousIds"/> and the ids in <paramref name="currentRecords"/>.
    /// All three arrays preserve the ordering of either the previous or current
    /// snapshot so callers can iterate predictably.
    /// </summary>
    public static Diff Compute(IReadOnlyCollection<string>? previousIds, IReadOnlyList<SlateRecord> currentRecords)
    {
        // Records present in both sets are updates, records only in the current list are adds, and
        // ids only in the previous set are removes. Example: previous {a,b}, current [b,c] gives
        // removes [a], updates [b], adds [c].
        currentRecords ??= Array.Empty<SlateRecord>();
        var currentSet = currentRecords.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        var removes = (previousIds ?? Array.Empty<string>())
            .Where(id => !currentSet.Contains(id))
            .ToList();
        // With a null previous set nothing counts as an update and every current record is an add.
        var updates = currentRecords
            .Where(r => previousIds is not null && previousIds.Contains(r.Id))
            .Select(r => r.Id)
            .ToList();
        // Duplicate ids in the current list are repeated in updates or adds.
        var adds = currentRecords
            .Where(r => previousIds is null || !previousIds.Contains(r.Id))
            .Select(r => r.Id)
            .ToList();
        return new Diff(removes, updates, adds);
    }

    /// <summary>
    /// Three id-arrays describing what the card collection should change.
    /// </summary>
    public sealed record Diff(
        IReadOnlyList<string> Removes,
        IReadOnlyList<string> Updates,
        IReadOnlyList<string> Adds);
}
