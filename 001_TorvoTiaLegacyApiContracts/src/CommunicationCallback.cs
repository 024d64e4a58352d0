/*
 * Sorts callback records, given in arrival order, into evidence rows that say whether each one can
 * be accepted or needs review. Review runs its passes over shared mutable ReviewRow objects.
 * Validate flags malformed fields and settles the single call key. ClassifyIdentity compares rows
 * that share scope and event identity. ClassifyOrder checks sequence order among first occurrences
 * of each call. Identical repeats then inherit their first copy's issues and order evidence. The
 * passes must run in this order, because each reads the flags and dispositions set by the one
 * before it.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Opaque provider timeline/content keys from exactly one callback envelope.
/// </summary>
/// <param name="CallCandidates">Zero, one, or conflicting timeline/call keys observed in the payload.</param>
public sealed record CommunicationCallbackRecord(
    CommunicationCallbackScope Scope,
    CommunicationCallbackIdentity Identity,
    string ContentKey,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    ImmutableArray<string> CallCandidates,
    long? CallSequence);

/// <summary>
/// ArrivalIndex is the record's position in the input. FirstArrivalIndex and OrderEvidenceIndex
/// point to other positions in that same input.
/// </summary>
public sealed record CommunicationCallbackEvidence(
    int ArrivalIndex,
    CommunicationCallbackRecord Record,
    CallbackIdentityDisposition Disposition,
    CallbackReviewIssue Issues,
    int? FirstArrivalIndex,
    int? OrderEvidenceIndex)
{
    /// <summary>
    /// An identical repeat copies its first occurrence's issues, so it needs review whenever that
    /// first copy does.
    /// </summary>
    public bool RequiresReview =>
        Disposition is CallbackIdentityDisposition.Unresolved
            or CallbackIdentityDisposition.ConflictingDuplicate ||
        Issues != CallbackReviewIssue.None;
}

public static class CommunicationCallbackReconciliation
{
    /// <summary>
    /// Classifies already-authenticated callback envelopes from one exact timeline. Events with missing or
    /// conflicting call identity cannot be accepted automatically. Exact duplicates are linked and never
    /// consume sequence order.
    /// </summary>
    public static ImmutableArray<CommunicationCallbackEvidence> Review(
        ImmutableArray<CommunicationCallbackRecord?> records)
    {
        // An empty array is accepted and yields an empty result.
        if (records.IsDefault)
            throw new ArgumentException("Supply the callback records in arrival order.", nameof(records));

        // Null entries still get a row, so row indexes always match input positions.
        var rows = records.Select((record, index) => new ReviewRow(index, record)).ToArray();
        foreach (var row in rows)
            Validate(row);

        // Rows with an unusable scope or event identity cannot be grouped and keep the default
        // disposition. Rows with other issues, such as a bad content key, still join their group.
        foreach (var group in rows.Where(row => (row.Issues &
            (CallbackReviewIssue.MissingRecord | CallbackReviewIssue.InvalidScope |
             CallbackReviewIssue.InvalidEventIdentity)) == 0)
                 .GroupBy(row => (row.Record!.Scope, row.Record.Identity)))
        {
            ClassifyIdentity(group.ToArray());
        }

        // Only first occurrences are ordered, so duplicates never consume sequence order. The
        // stream key omits the event key, so different events of one call are ordered against each
        // other.
        foreach (var stream in rows.Where(row => row.Disposition == CallbackIdentityDisposition.FirstOccurrence)
                     .GroupBy(row => (row.Record!.Scope, row.Record.Identity.ProviderKey, row.CallKey)))
        {
            ClassifyOrder(stream);
        }

        // This runs after ClassifyOrder, so the copied issues and order index are already final.
        foreach (var repeat in rows.Where(row => row.Disposition == CallbackIdentityDisposition.IdenticalRepeat))
        {
            var first = rows[repeat.FirstArrivalIndex!.Value];
            repeat.Issues = first.Issues;
            repeat.OrderEvidenceIndex = first.OrderEvidenceIndex;
        }

        return ImmutableCollectionsMarshal.AsImmutableArray(rows.Select(row => new CommunicationCallbackEvidence(
                row.Index, row.Record!, row.Disposition, row.Issues, row.FirstArrivalIndex, row.OrderEvidenceIndex))
            .ToArray());
    }

    private static void Validate(ReviewRow row)
    {
        if (row.Record is not { } record)
        {
            row.Issues = CallbackReviewIssue.MissingRecord;
            return;
        }

        var scope = record.Scope;
        if (scope is null || !OpaqueQueryToken.IsValid(scope.ModelContext) ||
            !OpaqueQueryToken.IsValid(scope.ModelRevision) || !OpaqueQueryToken.IsValid(scope.ProfileKey) ||
            !OpaqueQueryToken.IsValid(scope.ProfileRevision))
            row.Issues |= CallbackReviewIssue.InvalidScope;

        var identity = record.Identity;
        if (identity is null || !OpaqueQueryToken.IsValid(identity.ProviderKey) ||
            !OpaqueQueryToken.IsValid(identity.EventKey) || !OpaqueQueryToken.IsValid(identity.EventType))
            row.Issues |= CallbackReviewIssue.InvalidEventIdentity;

        if (!OpaqueQueryToken.IsValid(record.ContentKey))
            row.Issues |= CallbackReviewIssue.InvalidContentKey;

        // A null sequence and a negative sequence both get the same flag.
        if (record.CallSequence is not { } sequence || sequence < 0)
            row.Issues |= CallbackReviewIssue.MissingOrInvalidCallSequence;

        // CallKey stays null on this path and on the ambiguous path below, so later passes cannot
        // group these rows under any call.
        if (record.CallCandidates.IsDefaultOrEmpty ||
            record.CallCandidates.Any(key => !OpaqueQueryToken.IsValid(key)))
        {
            row.Issues |= CallbackReviewIssue.MissingOrInvalidCallIdentity;
            return;
        }

        // Never choose among competing call identities by case or collation.  Equal
        // spellings are still distinct opaque values until the source mapping proves otherwise.
        if (record.CallCandidates.Any(key =>
                !StringComparer.Ordinal.Equals(key, record.CallCandidates[0])))
        {
            row.Issues |= CallbackReviewIssue.AmbiguousCallIdentity;
            return;
        }

        // All candidates are ordinal-equal here, so ["c1","c1"] yields "c1", while ["c1","C1"] was
        // flagged as ambiguous above.
        row.CallKey = record.CallCandidates[0];
    }

    private static void ClassifyIdentity(ReviewRow[] group)
    {
        // Each Distinct().Skip(1).Any() check is true only when at least two different values
        // occur. Rows without a call key, or with a flagged content key or sequence, are left out
        // of the matching comparison.
        var conflictingCallIdentity = group.Select(row => row.CallKey).OfType<string>()
            .Distinct(StringComparer.Ordinal).Skip(1).Any();
        var conflictingContent = group.Where(row => (row.Issues & CallbackReviewIssue.InvalidContentKey) == 0)
            .Select(row => row.Record!.ContentKey).Distinct(StringComparer.Ordinal).Skip(1).Any();
        var conflictingSequence = group
            .Where(row => (row.Issues & CallbackReviewIssue.MissingOrInvalidCallSequence) == 0)
            .Select(row => row.Record!.CallSequence).Distinct().Skip(1).Any();

        // A conflict marks every row in the group, including the first arrival, so none of them is
        // accepted automatically.
        if (conflictingCallIdentity || conflictingContent || conflictingSequence)
        {
            foreach (var row in group)
            {
                row.Disposition = CallbackIdentityDisposition.ConflictingDuplicate;
                if (conflictingCallIdentity)
                    row.Issues |= CallbackReviewIssue.AmbiguousCallIdentity;
            }
            return;
        }

        // Rows with issues but no conflict keep their default disposition and never reach
        // ClassifyOrder.
        if (group.Any(row => row.Issues != CallbackReviewIssue.None))
        {
            if (group.Length > 1)
            {
                // A mutually exclusive normalized value could later come from
                // either copy; never silently use the default field precedence.
                foreach (var row in group)
                    row.Issues |= CallbackReviewIssue.IncompleteDuplicateEvidence;
            }
            return;
        }

        var first = group[0];
        first.Disposition = CallbackIdentityDisposition.FirstOccurrence;
        first.FirstArrivalIndex = first.Index;
        foreach (var repeat in group.Skip(1))
        {
            repeat.Disposition = CallbackIdentityDisposition.IdenticalRepeat;
            repeat.FirstArrivalIndex = first.Index;
        }
    }

    private static void ClassifyOrder(IEnumerable<ReviewRow> stream)
    {
        // GroupBy keeps arrival order within each tie, so tie.First() is the earliest row sharing
        // that sequence.
        foreach (var tie in stream.GroupBy(row => row.Record!.CallSequence))
        {
            var first = tie.First();
            if (tie.Skip(1).FirstOrDefault() is { } second)
            {
                foreach (var row in tie)
                {
                    row.Issues |= CallbackReviewIssue.ConflictingCallSequence;
                    // Each tied row points at another tied row. With ties at arrival indexes 4, 7
                    // and 9, row 4 points to 7, while rows 7 and 9 point to 4.
                    row.OrderEvidenceIndex = ReferenceEquals(row, first) ? second.Index : first.Index;
                }
            }
        }

        // accepted holds the last row that kept order, and its sequence only ever stays the same
        // or grows.
        ReviewRow? accepted = null;
        foreach (var row in stream)
        {
            if (row.Issues != CallbackReviewIssue.None)
                continue;
            // For sequences 1, 3, 2, the row with 2 is flagged OutOfOrder and points at the row
            // with 3. A later row with 4 would still be accepted.
            if (accepted is not null && row.Record!.CallSequence < accepted.Record!.CallSequence)
            {
                row.Issues |= CallbackReviewIssue.OutOfOrder;
                row.OrderEvidenceIndex = accepted.Index;
            }
            else
            {
                accepted = row;
            }
        }
    }

    /// <summary>
    /// Mutable working state for one input record, written by the passes in turn and copied into
    /// the immutable evidence at the end.
    /// </summary>
    private sealed class ReviewRow
    {
        public ReviewRow(int index, CommunicationCallbackRecord? record)
        {
            Index = index;
            Record = record;
        }

        public int Index { get; }
        public CommunicationCallbackRecord? Record { get; }
        public string? CallKey { get; set; }
        public CallbackIdentityDisposition Disposition { get; set; }
        public CallbackReviewIssue Issues { get; set; }
        public int? FirstArrivalIndex { get; set; }
        public int? OrderEvidenceIndex { get; set; }
    }
}
