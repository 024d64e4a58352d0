/*
 * Reconciles one outbox batch against one change-stream batch for a published class, and returns
 * either a finding per event id or a single diagnostic, never both. Compare runs its checks in a
 * fixed order: missing batch, publication pin, matching scopes, published class, then Validate on
 * the outbox before the change stream; the first failure is returned. Only after all checks pass
 * are observations grouped by event id and compared one event at a time.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace TorvoTia.LegacyApi.Contracts;

public static class ChangeFeedReconciliation
{
    public static ChangeFeedReconciliationResult Compare(
        SavedFilterPublication publication,
        ChangeFeedBatch outbox,
        ChangeFeedBatch changeStream) {
        if (outbox is null || changeStream is null)
            return new(null, new(ExchangeReconciliationIssue.IncompleteInput, "MISSING_CHANGE_FEED_BATCH", outbox is null ? "/outbox" : "/changeStream"));

        var scope = outbox.Scope;
        // A missing scope or a ClassId of 0 leaves pin null, so both cases fail as a publication
        // mismatch.
        var pin = scope is null || scope.ClassId == 0 ? null : ExchangeFieldProjection.PublicationPin(publication);
        if (pin is null || scope!.Publication != pin)
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "CHANGE_FEED_PUBLICATION_MISMATCH", "/outbox/scope"));
        if (changeStream.Scope != scope)
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "CHANGE_FEED_SCOPE_MISMATCH", "/changeStream/scope"));
        if (FindPublishedClass(publication, scope!) is null)
            return new(null, new(ExchangeReconciliationIssue.IncompatibleInput, "UNPUBLISHED_CHANGE_FEED_CLASS", "/outbox/scope/classId"));
        // The outbox diagnostic is reported before any change-stream diagnostic.
        if ((Validate(outbox, "/outbox") ?? Validate(changeStream, "/changeStream")) is { } invalid)
            return new(null, invalid);

        var outboxEvents = ByEvent(outbox.Observations);
        var changeEvents = ByEvent(changeStream.Observations);
        // Coverage counts as comparable only when both batches are complete and cover the same
        // window; it decides whether an unmatched event gets the third finding flag.
        var comparableCoverage = outbox.IsComplete && changeStream.IsComplete && outbox.WindowId == changeStream.WindowId;
        var findings = outboxEvents.Select(group => group.Key)
            .Union(changeEvents.Select(group => group.Key), StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Select(id => CompareEvent(id, outboxEvents[id], changeEvents[id], comparableCoverage));
        return new(
            new(scope!, Receipt(outbox), Receipt(changeStream), ImmutableCollectionsMarshal.AsImmutableArray(findings.ToArray())),
            null);
    }

    /// <summary>
    /// Take(2) is enough to tell one match from several: duplicate class ids fail the
    /// single-element pattern, as does no match. The class must also carry the scope's model
    /// revision and pass IsValidClass.
    /// </summary>
    internal static ClassModel? FindPublishedClass(SavedFilterPublication publication, ChangeFeedScope scope)
        => publication?.Model?.Classes?.Where(item => item?.Id == scope.ClassId).Take(2).ToArray() is [{ } classModel] &&
           classModel.ModelRevision == scope.Publication.ModelRevision && NativeReadPayload.IsValidClass(classModel, scope.ClassId)
            ? classModel
            : null;

    private static ExchangeReconciliationDiagnostic? Validate(ChangeFeedBatch batch, string path) {
        if (!OpaqueQueryToken.IsValid(batch.WindowId)) return new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_CHANGE_FEED_WINDOW", $"{path}/windowId");
        if (!OpaqueQueryToken.IsValid(batch.FromPosition) || !OpaqueQueryToken.IsValid(batch.ThroughPosition)) return new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_CHANGE_FEED_POSITION", path);
        if (batch.Observations.IsDefault) return new(ExchangeReconciliationIssue.IncompleteInput, "MISSING_CHANGE_FEED_OBSERVATIONS", $"{path}/observations");
        // An observation whose position equals the window's FromPosition is rejected, so the
        // starting position is treated as already consumed.
        for (var index = 0; index < batch.Observations.Length; index++) { var item = batch.Observations[index]; if (item is null || !item.HasValidIdentity() || item.Position == batch.FromPosition || batch.FromPosition == batch.ThroughPosition) return new(ExchangeReconciliationIssue.IncompatibleInput, "INVALID_CHANGE_FEED_OBSERVATION", $"{path}/observations/{index}"); }
        return null;
    }

    private static ILookup<string, ChangeFeedObservation> ByEvent(ImmutableArray<ChangeFeedObservation> observations)
        => observations.Distinct().ToLookup(observation => observation.EventId, StringComparer.Ordinal);

    private static ChangeFeedFinding CompareEvent(
        string eventId,
        IEnumerable<ChangeFeedObservation> outbox,
        IEnumerable<ChangeFeedObservation> changeStream,
        bool comparableCoverage) {
        var outboxEvidence = OrderEvidence(outbox);
        var changeEvidence = OrderEvidence(changeStream);
        // More than one distinct ContentKey across both sides means a conflict, and conflict is
        // checked first, ahead of ambiguity. For example, one outbox entry with key k1 and one
        // change-stream entry with key k2 is Conflicting.
        var contentConflict = outboxEvidence.Concat(changeEvidence).Select(item => item.ContentKey).Distinct(StringComparer.Ordinal).Skip(1).Any();
        var outcome = contentConflict ? ChangeFeedFindingKind.Conflicting
            : outboxEvidence.Length > 1 || changeEvidence.Length > 1 ? ChangeFeedFindingKind.Ambiguous
            : outboxEvidence.Length == 0 || changeEvidence.Length == 0 ? ChangeFeedFindingKind.Unmatched
            : ChangeFeedFindingKind.Matched;
        // An event found only in the outbox with k1 is Unmatched; its flag is true only when
        // comparableCoverage holds.
        return new(eventId, outcome, outcome == ChangeFeedFindingKind.Unmatched && comparableCoverage, outboxEvidence, changeEvidence);
    }

    private static ImmutableArray<ChangeFeedObservation> OrderEvidence(IEnumerable<ChangeFeedObservation> evidence)
        => ImmutableCollectionsMarshal.AsImmutableArray(evidence.OrderBy(item => item.Position, StringComparer.Ordinal).ThenBy(item => item.ContentKey, StringComparer.Ordinal).ToArray());

    private static ChangeFeedWindowReceipt Receipt(ChangeFeedBatch batch) => new(batch.WindowId, batch.FromPosition, batch.ThroughPosition, batch.IsComplete);
}
