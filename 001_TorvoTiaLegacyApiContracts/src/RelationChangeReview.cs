using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Append and unlink request for the exact target set of one relation row or one
/// multiselect attribute. The exchange scope and publication are borne by the
/// selection; no class, attribute, query, or native handle is authority.
/// </summary>
/// <param name="Selection">Declared relation or membership selection.</param>
/// <param name="DeclarationRevision">Opaque relation declaration revision the
/// caller intends to apply; required to equal the current revision.</param>
/// <param name="ExpectedCurrent">Exact current record-typed target set.</param>
/// <param name="DesiredTargets">Complete intended record-typed target set.</param>
public sealed record RelationChangeIntent(
    RelationChangeSelection Selection,
    string DeclarationRevision,
    RelationChangeSet ExpectedCurrent,
    ImmutableArray<RelationChangeRecord> DesiredTargets);

/// <summary>
/// Native-owned observation made immediately before one relation change.
/// </summary>
/// <param name="Selection">Selection that was observed.</param>
/// <param name="Current">Complete current record-typed target set.</param>
/// <param name="IsComplete">Whether the observation covered the entire selection.</param>
public sealed record RelationChangeObservation(
    RelationChangeSelection Selection,
    RelationChangeSet Current,
    bool IsComplete);

/// <summary>
/// Stable diagnostic for one relation-change review.
/// </summary>
/// <param name="Issue">Closed reason for the rejection.</param>
/// <param name="Pointer">JSON Pointer locating the case-bearing evidence.</param>
public sealed record RelationChangeDiagnostic(RelationChangeIssue Issue, string Pointer);

/// <summary>
/// Immutable contract effect of one relation change: the exact number of
/// relations to append and the exact number to unlink.
/// </summary>
/// <param name="AddCount">Exact number of relations appended; excludes linking to
/// a target already present.</param>
/// <param name="RemoveCount">Exact number of relations unlinked; excludes desired
/// targets already absent.</param>
public sealed record RelationChangePreview(int AddCount, int RemoveCount);

/// <summary>
/// Deterministic result of one relation-change review. All values are
/// immutable. <paramref name="Diagnostic"/> is populated if and only if
/// <paramref name="Preview"/> is <see langword="null"/>, and
/// <paramref name="Preview"/> is populated if and only if
/// <paramref name="Diagnostic"/> is <see langword="null"/>.
/// </summary>
/// <param name="Preview">Immutable change effect when the intent is valid.</param>
/// <param name="Diagnostic">Stable reason and pointer when the intent is invalid.</param>
public sealed record RelationChangeReviewResult(
    RelationChangePreview? Preview,
    RelationChangeDiagnostic? Diagnostic);

/// <summary>
/// Adapter-owned control plane for append and unlink through one denormalized
/// relation attribute. The preview computes the add and remove exact amounts.
/// No native record is created or removed and no selected query is mutated.
/// </summary>
public static class RelationChangeReview
{
    /// <summary>
    /// Evaluates an append and unlink request against one explicit native
    /// observation. Returns an immutable preview with the exact add and remove
    /// counts, or a stable diagnostic.
    /// </summary>
    /// <param name="publication">Frozen publication revision pinned by the scope.</param>
    /// <param name="declaration">Declared relation-change authorization.</param>
    /// <param name="intent">Authorized append and unlink request.</param>
    /// <param name="observed">Native-owned observation.</param>
    /// <returns>Immutable change effect, or stable diagnostic.</returns>
    public static RelationChangeReviewResult Evaluate(
        SavedFilterPublication publication,
        RelationChangeDeclaration? declaration,
        RelationChangeIntent? intent,
        RelationChangeObservation? observed)
    {
        // Every shape and token check comes first, so a malformed intent yields InvalidIntent
        // before publication or declaration are consulted. Ids of 0 are refused and the contract
        // version must be positive.
        if (intent is not {
            Selection: { Link: var link, Scope: { Publication: { } pin, AdapterContractVersion: > 0 } scope } selection,
            DesiredTargets: var desiredTargets }
            || !OpaqueQueryToken.IsValid(pin.ModelContext)
            || !OpaqueQueryToken.IsValid(pin.ModelRevision)
            || !OpaqueQueryToken.IsValid(scope.AdapterVersion)
            || !System.Enum.IsDefined(scope.DbVersion)
            || !System.Enum.IsDefined(selection.Direction)
            || !OpaqueQueryToken.IsValid(intent.DeclarationRevision)
            || link.Reference is not { ClassId: not 0, AttributeId: not 0 }
            || link.TargetClassId == 0)
        {
            return Reject(RelationChangeIssue.InvalidIntent, "/intent");
        }

        // The pattern also refuses a null publication.
        if (publication is not { Model: { } model }
            || publication.ModelContext != pin.ModelContext)
        {
            return Reject(RelationChangeIssue.PublicationMismatch, "/publication");
        }

        if (model.ModelRevision != pin.ModelRevision)
        {
            return Reject(
                RelationChangeIssue.ModelRevisionMismatch,
                "/intent/selection/scope/publication/modelRevision");
        }

        if (declaration is null
            || declaration.Scope != scope
            || declaration.Link != link)
        {
            return Reject(RelationChangeIssue.DeclarationMismatch, "/declaration");
        }

        // The declaration is matched on scope and link first. Only then does a revision difference
        // count as its own reason.
        if (declaration.Revision != intent.DeclarationRevision)
        {
            return Reject(
                RelationChangeIssue.DeclarationRevisionMismatch,
                "/intent/declarationRevision");
        }

        if (declaration.DeletePolicy is not (
            RelationDeletePolicy.Unlink
            or RelationDeletePolicy.Restrict
            or RelationDeletePolicy.Require))
        {
            return Reject(
                RelationChangeIssue.UnknownDeletePolicy,
                "/declaration/deletePolicy");
        }

        const string metadataLocation = "/intent/selection/link";
        PublishedAttributeId reference = link.Reference;
        bool reverse = selection.Direction == RelationChangeDirection.Reverse;
        // Only whether an index comes back matters here; the issues collected in the list are
        // discarded.
        PublishedModelCompatibilityAnalyzer.ModelIndex? index =
            PublishedModelCompatibilityAnalyzer.IndexModel(
                model,
                PublishedModelEvidenceSource.CurrentModel,
                new List<PublishedModelCompatibilityIssue>());
        if (index is null)
        {
            return Reject(RelationChangeIssue.InvalidModel, "/publication/model");
        }

        if (!index.Classes.TryGetValue(reference.ClassId, out ClassModel? owner)
            || !index.Classes.TryGetValue(link.TargetClassId, out ClassModel? target))
        {
            return Reject(
                RelationChangeIssue.EndpointClassNotPublished,
                metadataLocation);
        }

        PublishedRelationIssue? metadataIssue = PublishedRelationMetadata.Resolve(
            index,
            owner,
            target,
            reference.AttributeId,
            reverse,
            out ClassField? referenceField
        );
        // Unrecognised metadata issues all collapse to LinkMismatch, which keeps the set of
        // reported reasons closed.
        if (metadataIssue is not null)
        {
            RelationChangeIssue issue = metadataIssue switch
            {
                PublishedRelationIssue.MetadataMissing =>
                    RelationChangeIssue.LinkMetadataMissing,
                PublishedRelationIssue.NotPublished =>
                    RelationChangeIssue.LinkNotPublished,
                _ => RelationChangeIssue.LinkMismatch
            };
            return Reject(
                issue,
                metadataLocation);
        }

        if (!NativeReadPayload.IsValidClass(owner, owner.Id)
            || !NativeReadPayload.IsValidClass(target, target.Id))
        {
            return Reject(RelationChangeIssue.InvalidModel, "/publication/model");
        }

        // In the reverse direction the members are owner records; otherwise they are target
        // records. The anchor always lies on the opposite end.
        int memberClassId = reverse ? owner.Id : target.Id;
        // A forward reference holds at most one target. In the reverse direction the limit applies
        // only when the owner has a unique constraint on exactly this attribute. A null constraint
        // list compares unequal to true, so it means no limit.
        bool atMostOne = !reverse
            || owner.UniqueConstraints?.Any(constraint =>
                constraint.AttributeIds is { Count: 1 } ids
                && ids[0] == link.Reference.AttributeId) == true;
        // An empty set is refused only for a forward, non-nullable reference. Reverse required
        // references are handled through the delete policy further down.
        bool requiresMember = !reverse && !referenceField!.Nullable;
        RelationChangeIssue? anchorIssue = CheckRecord(
            selection.Anchor,
            pin,
            reverse ? target.Id : owner.Id);
        if (anchorIssue is not null)
        {
            return Reject(anchorIssue.Value, "/intent/selection/anchor");
        }

        // The observation is looked at only after intent, publication, declaration and model all
        // pass. A missing observation therefore never hides an earlier fault.
        if (observed is null)
        {
            return Reject(RelationChangeIssue.ObservationMissing, "/observed");
        }

        if (observed.Selection != selection)
        {
            return Reject(RelationChangeIssue.ObservationMismatch, "/observed/selection");
        }

        if (!observed.IsComplete)
        {
            return Reject(RelationChangeIssue.IncompleteObservation, "/observed/isComplete");
        }

        RelationChangeSet? expected = intent.ExpectedCurrent;
        if (expected is null || !OpaqueQueryToken.IsValid(expected.Revision))
        {
            return Reject(RelationChangeIssue.InvalidSet, "/intent/expectedCurrent/revision");
        }

        RelationChangeSet? current = observed.Current;
        if (current is null || !OpaqueQueryToken.IsValid(current.Revision))
        {
            return Reject(RelationChangeIssue.InvalidSet, "/observed/current/revision");
        }

        // A differing revision token is stale even if both target lists happen to match. The sets
        // are compared only after the revisions agree.
        if (expected.Revision != current.Revision)
        {
            return Reject(
                RelationChangeIssue.StaleSetRevision,
                "/intent/expectedCurrent/revision");
        }

        // The expected set is checked before the observed one, so a bad request is reported at the
        // intent rather than at the observation.
        RelationChangeDiagnostic? expectedDiagnostic = ValidateSet(
            expected.Targets,
            "/intent/expectedCurrent/targets",
            pin,
            memberClassId,
            atMostOne,
            requiresMember,
            out HashSet<int> expectedIds);
        if (expectedDiagnostic is not null)
        {
            return new RelationChangeReviewResult(null, expectedDiagnostic);
        }

        RelationChangeDiagnostic? currentDiagnostic = ValidateSet(
            current.Targets,
            "/observed/current/targets",
            pin,
            memberClassId,
            atMostOne,
            requiresMember,
            out HashSet<int> currentIds);
        if (currentDiagnostic is not null)
        {
            return new RelationChangeReviewResult(null, currentDiagnostic);
        }

        // The comparison ignores order. Duplicates cannot hide a difference because ValidateSet
        // has already refused them.
        if (!currentIds.SetEquals(expectedIds))
        {
            return Reject(
                RelationChangeIssue.CurrentSetMismatch,
                "/intent/expectedCurrent/targets");
        }

        RelationChangeDiagnostic? desiredDiagnostic = ValidateSet(
            desiredTargets,
            "/intent/desiredTargets",
            pin,
            memberClassId,
            atMostOne,
            requiresMember,
            out HashSet<int> desired);
        if (desiredDiagnostic is not null)
        {
            return new RelationChangeReviewResult(null, desiredDiagnostic);
        }

        // Only current ids missing from the desired set count as unlinks. Desired ids that are
        // already absent never reach this count.
        int removal = currentIds.Count(id => !desired.Contains(id));
        // Restrict refuses any removal at all, even when the desired set also appends.
        if (removal > 0 && declaration.DeletePolicy == RelationDeletePolicy.Restrict)
        {
            return Reject(
                RelationChangeIssue.DeleteRestricted,
                "/intent/desiredTargets");
        }

        // Unlinking in the reverse direction would leave the removed owners' non-nullable
        // reference empty. Under Unlink this is refused, while Require lets it through.
        if (removal > 0 && reverse && !referenceField!.Nullable
            && declaration.DeletePolicy == RelationDeletePolicy.Unlink)
        {
            return Reject(
                RelationChangeIssue.RequiredReference,
                "/intent/desiredTargets");
        }

        // Records that stay linked number currentIds.Count minus removal, and every other desired
        // id is an append. For example, current {1,2,3} and desired {2,3,4,5} give removal 1, two
        // kept, and AddCount 4 - 2 = 2.
        return new RelationChangeReviewResult(
            new RelationChangePreview(
                desired.Count - (currentIds.Count - removal),
                removal),
            null);
    }

    private static RelationChangeIssue? CheckRecord(
        RelationChangeRecord? record,
        ExchangePublicationPin pin,
        int classId)
    {
        // Record id 0 is treated as absent.
        if (record is null || record.RecordId == 0)
        {
            return RelationChangeIssue.InvalidRecord;
        }

        // A record pinned to another publication is foreign even when its class and id match.
        if (record.Publication != pin)
        {
            return RelationChangeIssue.ForeignRecord;
        }

        return record.ClassId == classId ? null : RelationChangeIssue.RecordClassMismatch;
    }

    private static RelationChangeReviewResult Reject(
        RelationChangeIssue issue,
        string pointer)
    {
        return new RelationChangeReviewResult(
            null,
            new RelationChangeDiagnostic(issue, pointer));
    }

    /// <summary>
    /// ids is always assigned, even on failure, but callers use it only when the result is null. A
    /// default array is refused, while an empty one passes unless a member is required.
    /// </summary>
    private static RelationChangeDiagnostic? ValidateSet(
        ImmutableArray<RelationChangeRecord> records,
        string path,
        ExchangePublicationPin pin,
        int memberClassId,
        bool atMostOne,
        bool requiresMember,
        out HashSet<int> ids)
    {
        ids = new HashSet<int>();
        if (records.IsDefault)
        {
            return new RelationChangeDiagnostic(RelationChangeIssue.InvalidSet, path);
        }

        for (int index = 0; index < records.Length; index++)
        {
            RelationChangeRecord record = records[index];
            // The first faulty record ends the scan, and its index is appended to the pointer.
            RelationChangeIssue? issue = CheckRecord(record, pin, memberClassId);
            if (issue is not null)
            {
                return new RelationChangeDiagnostic(
                    issue.Value,
                    System.FormattableString.Invariant($"{path}/{index}"));
            }

            if (!ids.Add(record.RecordId))
            {
                return new RelationChangeDiagnostic(
                    RelationChangeIssue.DuplicateRecord,
                    System.FormattableString.Invariant($"{path}/{index}"));
            }
        }

        // Cardinality is checked once all records are known to be valid and distinct, and it
        // points at the whole set.
        if (atMostOne && ids.Count > 1)
        {
            return new RelationChangeDiagnostic(
                RelationChangeIssue.CardinalityExceeded,
                path);
        }

        if (requiresMember && ids.Count == 0)
        {
            return new RelationChangeDiagnostic(
                RelationChangeIssue.RequiredReference,
                path);
        }

        return null;
    }
}
