/*
 * Checks that a recorded chain of completed CRM record merges agrees with snapshots taken before
 * and after it, and builds a merged view of the surviving record. Read validates the pin,
 * requested ids, publication and evidence, then calls ResolveLineage to find the single survivor
 * and every participant, and IndexSnapshot once per snapshot. Structural failures stop at the
 * first problem with one diagnostic and no view. Problems with carried-over references or history
 * are collected instead and returned alongside the view.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public static class CrmMergeOutcome {
    public static CrmMergeReadResult Read(
        SavedFilterPublication publication,
        CrmMergeReadPin pin,
        ImmutableArray<int> originalRecordIds,
        CrmCompletedMergeEvidence evidence,
        CrmMergeSnapshot before,
        CrmMergeSnapshot after) {
        // The pin must carry a scope with a publication, a nonzero class, a positive adapter
        // contract version, a defined database version and valid tokens. Its before and after
        // revisions must also differ, since comparing a snapshot with itself proves nothing.
        if (pin?.Scope is not { Publication: { } scopedPublication } scope ||
            scope.ClassId == 0 ||
            scope.AdapterContractVersion <= 0 ||
            !OpaqueQueryToken.IsValid(scopedPublication.ModelContext) ||
            !OpaqueQueryToken.IsValid(scopedPublication.ModelRevision) ||
            !OpaqueQueryToken.IsValid(scope.AdapterVersion) ||
            !Enum.IsDefined(scope.DbVersion) ||
            !OpaqueQueryToken.IsValid(pin.EvidenceRevision) ||
            !OpaqueQueryToken.IsValid(pin.BeforeRevision) ||
            !OpaqueQueryToken.IsValid(pin.AfterRevision) ||
            pin.BeforeRevision == pin.AfterRevision) {
            return Reject(CrmMergeIssue.InvalidRequest, "/pin");
        }
        // A default, empty or zero-containing id list is rejected outright; zero is treated as "no
        // record" throughout this class.
        if (originalRecordIds.IsDefaultOrEmpty || originalRecordIds.Contains(0))
            return Reject(CrmMergeIssue.InvalidRequest, "/originalRecordIds");
        // The publication passed in must project to exactly the publication the pin was scoped to,
        // so the model used below is the one the pin names.
        if (ExchangeFieldProjection.PublicationPin(publication) != scopedPublication)
            return Reject(CrmMergeIssue.PublicationMismatch, "/publication");

        var model = PublishedModelCompatibilityAnalyzer.IndexModel(
            publication?.Model, PublishedModelEvidenceSource.CurrentModel,
            []);
        if (model is null) return Reject(CrmMergeIssue.InvalidPublication, "/publication/model");
        if (!model.Classes.ContainsKey(scope.ClassId))
            return Reject(CrmMergeIssue.ClassNotPublished, "/pin/scope/classId");
        // A supplied evidence object must be bound to this same pin; a null evidence falls through
        // to the missing-evidence check below.
        if (evidence is not null && evidence.Pin != pin)
            return Reject(CrmMergeIssue.MergeEvidenceMismatch, "/evidence/pin");
        if (evidence?.IsComplete != true || evidence.Merges.IsDefaultOrEmpty)
            return Reject(CrmMergeIssue.MissingMergeEvidence, "/evidence/merges");
        var (lineage, evidenceDefect) = ResolveLineage(evidence.Merges);
        // When ResolveLineage returns no lineage it always returns a defect, so the null-forgiving
        // use is covered.
        if (lineage is null) return new(null, [evidenceDefect!]);

        // Duplicates are dropped and ids sorted, so a request of [7, 3, 7] is checked and reported
        // as [3, 7].
        var requested = originalRecordIds.Distinct().Order().ToImmutableArray();
        foreach (var original in requested) {
            if (!lineage.Participants.Contains(original))
                return Reject(CrmMergeIssue.MissingMergeEvidence, "/evidence/merges", original);
        }

        var (beforeIndex, beforeDefect) = IndexSnapshot(
            before, scope, pin.BeforeRevision, model, "/before");
        if (beforeIndex is null) return new(null, [beforeDefect!]);
        // The after snapshot is indexed only when the before snapshot succeeded; each uses its own
        // pinned revision but the same scope and model.
        var (afterIndex, afterDefect) = IndexSnapshot(
            after, scope, pin.AfterRevision, model, "/after");
        if (afterIndex is null) return new(null, [afterDefect!]);

        if (!afterIndex.Records.TryGetValue(lineage.Survivor, out var survivorRecord))
            return Reject(CrmMergeIssue.MissingSurvivor, "/after/records", lineage.Survivor);
        // Every participant must exist before the merge, and every absorbed participant must be
        // gone afterwards; only the survivor may appear in both snapshots.
        foreach (var original in lineage.Participants.Order()) {
            if (!beforeIndex.Records.ContainsKey(original))
                return Reject(CrmMergeIssue.MissingBeforeRecord, "/before/records", original);
            if (original != lineage.Survivor && afterIndex.Records.ContainsKey(original))
                return Reject(CrmMergeIssue.AbsorbedRecordStillPresent, "/after/records", original);
        }

        var defects = ImmutableArray.CreateBuilder<CrmMergeDiagnostic>();
        var references = ImmutableArray.CreateBuilder<CrmMergeExternalReference>();
        // Only items owned by a participant before the merge are checked. Each must still exist
        // afterwards under the same identity and now belong to the survivor. Iteration order is
        // fixed by OrderedByIdentity, so diagnostics come out in a stable order.
        foreach (var (identity, beforeReference) in OrderedByIdentity(beforeIndex.References)) {
            if (!lineage.Participants.Contains(beforeReference.OwnerRecordId)) continue;
            if (!afterIndex.References.TryGetValue(identity, out var afterReference)) {
                // A missing item is reported against the survivor, since that is where it should
                // have landed.
                defects.Add(new(CrmMergeIssue.MissingRetainedReference,
                    "/after/references", survivorRecord.RecordId, identity));
            } else if (afterReference.OwnerRecordId != survivorRecord.RecordId) {
                // A misowned item is reported against its actual owner in the after snapshot.
                defects.Add(new(CrmMergeIssue.ConflictingRetainedReference,
                    "/after/references", afterReference.OwnerRecordId, identity));
            } else references.Add(afterReference);
        }

        var history = ImmutableArray.CreateBuilder<CrmMergeHistoryEntry>();
        foreach (var (identity, beforeEntry) in OrderedByIdentity(beforeIndex.History)) {
            if (!lineage.Participants.Contains(beforeEntry.OwnerRecordId)) continue;
            if (!afterIndex.History.TryGetValue(identity, out var afterEntry)) {
                defects.Add(new(CrmMergeIssue.MissingRetainedHistory,
                    "/after/history", survivorRecord.RecordId, identity));
            } else if (afterEntry.OwnerRecordId != survivorRecord.RecordId ||
                       !CrmRecordTimeline.SameEvent(beforeEntry.Event, afterEntry.Event)) {
                defects.Add(new(CrmMergeIssue.ConflictingRetainedHistory,
                    "/after/history", afterEntry.OwnerRecordId, identity));
            } else history.Add(afterEntry);
        }

        var view = new CrmMergeView(
            pin,
            requested,
            survivorRecord,
            lineage.Merges,
            references.ToImmutable(),
            [.. history.OrderBy(entry => entry.Event.OccurredAt)]);
        // The view is returned even when defects were collected, so callers must inspect the
        // diagnostics as well as the view.
        return new(view, defects.ToImmutable());
    }

    /// <summary>
    /// Turns a flat list of merges into one tree rooted at a single survivor. Each absorbed id may
    /// appear once, and the tree must reach every merge.
    /// </summary>
    private static (Lineage? Lineage, CrmMergeDiagnostic? Defect) ResolveLineage(
        ImmutableArray<CrmCompletedMerge> merges) {
        var byEvidence = new Dictionary<string, CrmCompletedMerge>(StringComparer.Ordinal);
        var byOriginal = new Dictionary<int, CrmCompletedMerge>();
        for (var index = 0; index < merges.Length; index++) {
            var path = At("/evidence/merges", index);
            var merge = merges[index];
            if (merge is null || merge.AbsorbedRecordId == 0 ||
                merge.SurvivorRecordId == 0 || !OpaqueQueryToken.IsValid(merge.EvidenceId)) {
                return (null, new(CrmMergeIssue.InvalidMerge, path));
            }
            // Entries sharing an evidence id are tolerated only when they compare equal. Such an
            // entry is skipped so it is neither counted twice nor treated as a second absorption.
            if (byEvidence.TryGetValue(merge.EvidenceId, out var duplicate)) {
                if (duplicate != merge) {
                    // For a differing entry under a reused evidence id, the same absorbed record
                    // gives Contradictory and a different absorbed record gives Conflicting.
                    var issue = duplicate.AbsorbedRecordId == merge.AbsorbedRecordId
                        ? CrmMergeIssue.ContradictoryMergeEvidence
                        : CrmMergeIssue.ConflictingMergeEvidence;
                    return (null, new(issue, path, merge.AbsorbedRecordId));
                }
                continue;
            }
            // A record absorbed twice under different evidence ids is rejected. Conflicting is
            // reported when both name the same survivor, Contradictory when they name different
            // ones.
            if (!byOriginal.TryAdd(merge.AbsorbedRecordId, merge)) {
                var issue = byOriginal[merge.AbsorbedRecordId].SurvivorRecordId ==
                            merge.SurvivorRecordId
                    ? CrmMergeIssue.ConflictingMergeEvidence
                    : CrmMergeIssue.ContradictoryMergeEvidence;
                return (null, new(issue, path, merge.AbsorbedRecordId));
            }
            byEvidence.Add(merge.EvidenceId, merge);
        }

        var absorbedBy = byOriginal.Values.ToLookup(
            merge => merge.SurvivorRecordId,
            merge => merge.AbsorbedRecordId);
        // Survivor candidates are ids that absorbed something but were never absorbed themselves.
        // Take(2) is enough to tell none, one, or too many apart. For merges 2→1 and 3→2, the keys
        // are 1 and 2; 2 was absorbed, so 1 is the only survivor.
        var survivors = absorbedBy
            .Select(group => group.Key)
            .Where(id => !byOriginal.ContainsKey(id))
            .Take(2)
            .ToArray();
        if (survivors.Length != 1)
            return (null, new(survivors.Length == 0 ? CrmMergeIssue.MissingSurvivor : CrmMergeIssue.ContradictoryMergeEvidence,
                "/evidence/merges"));
        var survivor = survivors[0];

        // A walk down from the survivor through what each id absorbed collects the participants.
        // Each id is absorbed at most once, so the walk cannot visit an id twice.
        var participants = new HashSet<int>();
        var stack = new Stack<int>();
        stack.Push(survivor);
        while (stack.TryPop(out var id)) {
            participants.Add(id);
            foreach (var absorbed in absorbedBy[id])
                stack.Push(absorbed);
        }
        // Every merge adds one participant besides the survivor, so a mismatch means some merges
        // are unreachable. With 2→1, 1→2 and 4→3, the survivor is 3 and the walk finds {3, 4}.
        // Then 2 − 1 ≠ 3, which gives MergeCycle.
        if (participants.Count - 1 != byOriginal.Count)
            return (null, new(CrmMergeIssue.MergeCycle, "/evidence/merges"));
        return (new(survivor, participants,
            [.. byOriginal.Values.OrderBy(merge => merge.AbsorbedRecordId)]), null);
    }

    /// <summary>
    /// Validates one snapshot against the pinned scope, revision and published model. It indexes
    /// records by id and references and history by identity, failing on the first invalid or
    /// contradictory entry.
    /// </summary>
    private static (SnapshotIndex? Index, CrmMergeDiagnostic? Defect) IndexSnapshot(
        CrmMergeSnapshot? snapshot,
        CrmMergeScope scope,
        string revision,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        string path) {
        // A snapshot bound to another scope or revision is a mismatch. A null snapshot is reported
        // as missing by the next check instead.
        if (snapshot is not null && (snapshot.Scope != scope || snapshot.Revision != revision))
            return (null, new(CrmMergeIssue.SnapshotMismatch, path));
        if (snapshot?.IsComplete != true || snapshot.Records.IsDefault ||
            snapshot.References.IsDefault || snapshot.History.IsDefault) {
            return (null, new(CrmMergeIssue.MissingSnapshot, path));
        }
        var records = new Dictionary<int, CrmMergeRecord>();
        for (var index = 0; index < snapshot.Records.Length; index++) {
            var record = snapshot.Records[index];
            // Every value key must be a published field of the pinned class, and each value must
            // match that field's definition.
            if (record is null || record.RecordId == 0 || record.Values is null ||
                record.Values.Any(pair => !model.Fields.TryGetValue(
                    new(scope.ClassId, pair.Key), out var field) ||
                    !ExchangeFieldProjection.MatchesField(field, pair.Value))) {
                return (null, new(CrmMergeIssue.InvalidRecord,
                    At($"{path}/records", index), record?.RecordId));
            }
            // A repeated record id is allowed only when its values repeat exactly.
            if (records.TryAdd(record.RecordId, record)) continue;
            var current = records[record.RecordId].Values;
            // Both must have the same count, and each key must be found with the identical stored
            // key and an equal value. The == check on the stored key means a lookup that matches a
            // differently spelled key still counts as a contradiction.
            if (current.Count != record.Values.Count || current.Any(pair =>
                    !record.Values.TryGetKey(pair.Key, out var key) || key != pair.Key ||
                    !record.Values.TryGetValue(pair.Key, out var value) || !value.Equals(pair.Value))) {
                return (null, new(CrmMergeIssue.ContradictoryRecord,
                    At($"{path}/records", index), record.RecordId));
            }
        }

        var references = new Dictionary<CrmMergeItemIdentity, CrmMergeExternalReference>();
        for (var index = 0; index < snapshot.References.Length; index++) {
            var reference = snapshot.References[index];
            // References must belong to a record in this same snapshot and carry a valid identity.
            if (reference is null || !records.ContainsKey(reference.OwnerRecordId) ||
                !ValidIdentity(reference.Identity)) {
                return (null, new(CrmMergeIssue.InvalidReference,
                    At($"{path}/references", index), reference?.OwnerRecordId));
            }
            // Repeated references pass only if they compare equal to the first one kept.
            if (!references.TryAdd(reference.Identity, reference) &&
                references[reference.Identity] != reference) {
                return (null, new(CrmMergeIssue.ContradictoryReference,
                    At($"{path}/references", index), reference.OwnerRecordId, reference.Identity));
            }
        }

        var history = new Dictionary<CrmMergeItemIdentity, CrmMergeHistoryEntry>();
        for (var index = 0; index < snapshot.History.Length; index++) {
            var entry = snapshot.History[index];
            // History entries need a nonzero original id, a valid event and an owner present in
            // this snapshot.
            if (entry is null || entry.OriginalRecordId == 0 || entry.Event is not { } evidence ||
                !records.ContainsKey(entry.OwnerRecordId) ||
                !CrmRecordTimeline.IsValidEvent(evidence)) {
                return (null, new(CrmMergeIssue.InvalidHistory,
                    At($"{path}/history", index), entry?.OwnerRecordId));
            }
            // Repeated history identities must agree on owner and event; the first occurrence is
            // the one kept.
            if (history.TryAdd(entry.Identity, entry)) continue;
            var current = history[entry.Identity];
            if (current.OwnerRecordId != entry.OwnerRecordId ||
                !CrmRecordTimeline.SameEvent(current.Event, evidence)) {
                return (null, new(CrmMergeIssue.ContradictoryHistory,
                    At($"{path}/history", index), entry.OwnerRecordId, entry.Identity));
            }
        }
        return (new(records, references, history), null);
    }

    /// <summary>
    /// An identity needs a nonzero original record id and valid source and item tokens.
    /// </summary>
    private static bool ValidIdentity(CrmMergeItemIdentity identity) =>
        identity.OriginalRecordId != 0 &&
        OpaqueQueryToken.IsValid(identity.SourceKey) && OpaqueQueryToken.IsValid(identity.ItemId);

    /// <summary>
    /// Sorts by original record id, then source key and item id with ordinal comparison, giving a
    /// culture-independent order.
    /// </summary>
    private static IEnumerable<KeyValuePair<CrmMergeItemIdentity, T>> OrderedByIdentity<T>(
        Dictionary<CrmMergeItemIdentity, T> items) =>
        items.OrderBy(pair => pair.Key.OriginalRecordId)
            .ThenBy(pair => pair.Key.SourceKey, StringComparer.Ordinal)
            .ThenBy(pair => pair.Key.ItemId, StringComparer.Ordinal);

    /// <summary>
    /// Builds pointers such as "/before/records/4" with invariant formatting so the index text
    /// never depends on culture.
    /// </summary>
    private static string At(string path, int index) => FormattableString.Invariant($"{path}/{index}");
    /// <summary>
    /// Wraps a single diagnostic in a result with no view.
    /// </summary>
    private static CrmMergeReadResult Reject(CrmMergeIssue issue, string pointer, int? recordId = null) =>
        new(null, [new CrmMergeDiagnostic(issue, pointer, recordId)]);

    private sealed record Lineage(int Survivor, HashSet<int> Participants, ImmutableArray<CrmCompletedMerge> Merges);
    private sealed record SnapshotIndex(
        Dictionary<int, CrmMergeRecord> Records,
        Dictionary<CrmMergeItemIdentity, CrmMergeExternalReference> References,
        Dictionary<CrmMergeItemIdentity, CrmMergeHistoryEntry> History);
}
