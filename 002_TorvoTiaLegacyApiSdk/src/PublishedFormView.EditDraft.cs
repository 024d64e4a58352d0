/*
 * Changes, undoes, discards and reviews the single edit draft kept in the view state. Every entry
 * takes the draft instance the caller holds and first checks, under the lock, that it is still the
 * very object in state. Any reload, selection or filter change that replaced the draft is
 * therefore reported instead of being acted on. Field edits keep an immutable map of original and
 * proposed values. Review turns that map, together with a caller-supplied declaration and record
 * read, into a mutation intent for RecordMutationReview. CompareStaleEditDraft does the same for a
 * draft marked Refreshed, checked against a fresh read.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public sealed partial class PublishedFormView
{
    public PublishedFormEditUpdate EditDraftField(
        PublishedFormEditDraft draft,
        PublishedAttributeId attribute,
        LegacyValue value) => ChangeDraftField(draft, attribute, value);

    /// <summary>
    /// Passing null tells ChangeDraftField to drop the attribute from the draft's changes rather
    /// than set a value.
    /// </summary>
    public PublishedFormEditUpdate UndoDraftField(
        PublishedFormEditDraft draft,
        PublishedAttributeId attribute) => ChangeDraftField(draft, attribute, null);

    public PublishedFormEditUpdate DiscardEditDraft(PublishedFormEditDraft draft)
    {
        lock (gate)
        {
            var diagnostic = CheckDraftSnapshot(draft);
            if (diagnostic is not null) return new(null, diagnostic);
            // The draft is cleared even if it carries a conflict. On success the update carries
            // neither a draft nor a diagnostic.
            state = state with { EditDraft = null };
        }
        return new(null, null);
    }

    public PublishedFormEditReview ReviewEditDraft(
        PublishedFormEditDraft draft,
        RecordMutationDeclaration? declaration = null,
        RecordMutationRead? observed = null)
    {
        lock (gate)
        {
            var diagnostic = CheckDraftSnapshot(draft);
            if (diagnostic is not null) return new(null, diagnostic);
            // A conflicted draft can only go further through CompareStaleEditDraft. This path just
            // reports it as stale.
            if (draft.Conflict is not null)
                return new(draft, new(
                    PublishedFormEditIssue.DraftStale,
                    draft.Binding,
                    null,
                    null));
            // With no evidence at all, the review only echoes the draft. Supplying just one of
            // declaration and observed falls through to BindDraftReview, which reports
            // EvidenceRequired.
            if (declaration is null && observed is null)
                return new(draft, null);
            var (intent, bindingIssue) = BindDraftReview(draft, declaration, observed);
            if (intent is null) return new(draft, bindingIssue);
            // observed is non-null here, because BindDraftReview returns no intent when its read
            // is null.
            var read = observed!;
            var observation = new RecordMutationObservation(
                read.Scope,
                new(read.Record.Id, null),
                new(RecordMutationMatch.ModelRevision, read.Revision));
            var result = RecordMutationReview.Evaluate(
                DraftPublication(),
                declaration!,
                intent,
                observation);
            // The plan from the evaluation is attached even when the evaluation also returned a
            // diagnostic.
            return MutationReview(draft, result.Diagnostic) with { Plan = result.Plan };
        }
    }

    public PublishedFormEditReview CompareStaleEditDraft(
        PublishedFormEditDraft draft,
        RecordMutationDeclaration declaration,
        RecordMutationRead original,
        RecordMutationRead current)
    {
        // These locals are declared outside the lock because result is used after the lock is
        // released.
        PublishedFormEditDiagnostic? diagnostic;
        QueryRow row;
        RecordMutationIntent? intent;
        PublishedFormEditDiagnostic? bindingIssue;
        PublishedFormEditDiagnostic? readIssue;
        RecordMutationConflictResult result;
        lock (gate)
        {
            diagnostic = CheckDraftSnapshot(draft);
            if (diagnostic is not null) return new(null, diagnostic);
            // Comparison is offered only for a draft invalidated by a refresh, and only while the
            // view is Ready, the binding is visible and the draft's record is still selected in
            // the reloaded rows.
            if (draft.Conflict is not PublishedFormEditConflict.Refreshed ||
                state.Status != PublishedFormViewStatus.Ready ||
                !IsBindingVisible(draft.Binding) ||
                SelectedRow(draft.Binding, draft.RecordId) is not { } selected)
            {
                return new(draft, new(
                    PublishedFormEditIssue.ComparisonUnavailable,
                    draft.Binding,
                    null,
                    null));
            }
            row = selected;
            (intent, bindingIssue) = BindDraftReview(draft, declaration, original);
            if (intent is null) return new(draft, bindingIssue);
            // The current read must instead match the row values the refresh loaded. Together
            // these tie both reads to data the view has actually seen.
            readIssue = CheckDraftRead(draft, intent.Scope, current, row.Values);
            if (readIssue is not null) return new(draft, readIssue);
            result = RecordMutationReview.CompareStalePatch(
                DraftPublication(),
                declaration,
                intent,
                original,
                current);
        }
        return MutationReview(draft, result.Diagnostic) with { Comparison = result.Review };
    }

    private PublishedFormEditUpdate ChangeDraftField(
        PublishedFormEditDraft draft,
        PublishedAttributeId attribute,
        LegacyValue? value)
    {
        lock (gate)
        {
            var diagnostic = CheckDraftSnapshot(draft);
            // The snapshot diagnostic is tagged with the attribute being edited so the caller can
            // attribute the failure.
            if (diagnostic is not null)
                return new(null, diagnostic with { Attribute = attribute });
            if (draft.Conflict is not null)
            {
                return new(draft, new(
                    PublishedFormEditIssue.DraftStale,
                    draft.Binding,
                    attribute,
                    null));
            }
            // This uses the fixed per-slot metadata (datasets), not the loaded state.
            var dataset = datasets[draft.Binding];
            // The attribute must pass all of these checks, otherwise it is FieldNotDeclared: it
            // belongs to the dataset's class, it is one of the form's used attributes, the catalog
            // knows it, and its catalog name resolves to a published field with the same attribute
            // id.
            if (attribute.ClassId != dataset.ClassId || !fields.Contains(attribute) ||
                catalog.FindField(attribute) is not { } catalogField ||
                !dataset.Fields.TryGetValue(catalogField.Name, out var field) ||
                field.AttributeId != attribute.AttributeId)
            {
                return new(draft, new(
                    PublishedFormEditIssue.FieldNotDeclared,
                    draft.Binding,
                    attribute,
                    null));
            }
            // Either the catalog or the published schema can make a field read-only or calculated.
            // Comparing with == true means a null flag counts as editable.
            if (catalogField.ReadOnlyInSchema == true || catalogField.IsCalculatedAttribute == true ||
                field.ReadOnlyInSchema == true || field.IsCalculatedAttribute == true)
            {
                return new(draft, new(
                    PublishedFormEditIssue.ReadOnlyField,
                    draft.Binding,
                    attribute,
                    null));
            }
            // The original value is taken from the currently selected loaded row, not from the
            // server.
            var row = SelectedRow(draft.Binding, draft.RecordId);
            if (!row!.Values.TryGetValue(field.Name, out var original))
            {
                return new(draft, new(
                    PublishedFormEditIssue.FieldNotLoaded,
                    draft.Binding,
                    attribute,
                    null));
            }
            // A proposed value must match both the published field and the catalog field. Undo (a
            // null value) skips this check.
            if (value is { } proposedValue &&
                (!ExchangeFieldProjection.MatchesField(field, proposedValue) ||
                 !ExchangeFieldProjection.MatchesField(catalogField, proposedValue)))
            {
                return new(draft, new(
                    PublishedFormEditIssue.InvalidFieldValue,
                    draft.Binding,
                    attribute,
                    null));
            }
            // Setting a field back to its loaded value removes the entry instead of storing a
            // no-op change. For example, if the original is 5 and the edits are 7 and then 5, no
            // change is left. This way Changes.IsEmpty reliably means there is nothing to save.
            var normalized = value ?? original;
            var changes = value is null || normalized.Equals(original)
                ? draft.Changes.Remove(attribute)
                : draft.Changes.SetItem(attribute, new(
                    attribute,
                    field.Name,
                    field.Type,
                    original,
                    normalized));
            // Immutable Remove or SetItem can return the same instance when nothing changed. In
            // that case the draft is not replaced, so the caller's reference stays current.
            if (!ReferenceEquals(changes, draft.Changes))
            {
                draft = draft with { Changes = changes };
                state = state with { EditDraft = draft };
            }
            return new(draft, null);
        }
    }

    /// <summary>
    /// Returns a row only when the binding's current selection equals recordId and that record is
    /// among the loaded rows. A null binding, a different selection or a missing dataset all yield
    /// null.
    /// </summary>
    private QueryRow? SelectedRow(FormBindingSlot? binding, int recordId)
        => binding is not null && state.Selections.TryGetValue(binding, out var id) &&
           id == recordId && state.Datasets.TryGetValue(binding, out var dataset)
            ? dataset.Rows.FirstOrDefault(row => row.Id == recordId)
            : null;

    /// <summary>
    /// Every containing tab must be active. A binding inside no tab is always visible, because All
    /// over an empty list is true.
    /// </summary>
    private bool IsBindingVisible(FormBindingSlot binding)
        => datasets[binding].ContainingTabs.All(state.ActiveTabs.Contains);

    /// <summary>
    /// Closed is reported first. The draft must then be the same instance as state.EditDraft, so
    /// even an equal but replaced draft is rejected as DraftSnapshotChanged.
    /// </summary>
    private PublishedFormEditDiagnostic? CheckDraftSnapshot(PublishedFormEditDraft? draft)
    {
        if (state.Status == PublishedFormViewStatus.Closed)
            return new(PublishedFormEditIssue.Closed, draft?.Binding, null, null);
        if (draft is null || !ReferenceEquals(state.EditDraft, draft))
            return new(PublishedFormEditIssue.DraftSnapshotChanged, draft?.Binding, null, null);
        return null;
    }

    /// <summary>
    /// A draft with no changes is simply dropped. A draft with changes is kept but marked with the
    /// conflict, so its edits can still be compared. Re-marking with the same conflict is skipped,
    /// except for Refreshed, which always creates a new instance and so invalidates any reference a
    /// caller still holds.
    /// </summary>
    private void InvalidateEditDraft(PublishedFormEditConflict conflict)
    {
        if (state.EditDraft is { } draft &&
            !(draft.Conflict == conflict && conflict != PublishedFormEditConflict.Refreshed))
        {
            state = state with
            {
                EditDraft = draft.Changes.IsEmpty ? null
                    : draft with { Conflict = conflict },
            };
        }
    }

    /// <summary>
    /// Turns a draft with changes plus evidence into a ModifyAll intent. Any failure returns a
    /// diagnostic and no intent.
    /// </summary>
    private (RecordMutationIntent? Intent, PublishedFormEditDiagnostic? Diagnostic) BindDraftReview(
        PublishedFormEditDraft draft,
        RecordMutationDeclaration? declaration,
        RecordMutationRead? original)
    {
        if (draft.Changes.IsEmpty)
            return (null, new(PublishedFormEditIssue.NoChanges, draft.Binding, null, null));
        if (declaration is null || original is null)
            return (null, new(PublishedFormEditIssue.EvidenceRequired, draft.Binding, null, null));
        var scope = declaration.Scope;
        // The declared scope must match the dataset's class and the view's pinned context and
        // model revision. Because && binds tighter than ||, the database, adapter and contract
        // versions are compared only when the catalog has an adapter.
        if (scope is null ||
            scope.ClassId != datasets[draft.Binding].ClassId ||
            scope.Publication != new ExchangePublicationPin(
                Revision.ModelContext,
                Revision.ModelRevision) ||
            catalog.ComponentRegistry?.Adapter is { } adapter &&
            (scope.DbVersion != adapter.DbVersion ||
             scope.AdapterVersion != adapter.AdapterVersion ||
             scope.AdapterContractVersion != adapter.ContractVersion))
        {
            return (null, new(PublishedFormEditIssue.EvidenceMismatch, draft.Binding, null, null));
        }
        // The original read must show every changed field still holding the value recorded when it
        // was edited.
        var check = CheckDraftRead(draft, scope, original);
        return check is not null
            ? (null, check)
            : (new(
                scope,
                declaration.Revision,
                RecordMutationKind.ModifyAll,
                draft.Changes.Values
                    .OrderBy(field => field.Attribute.AttributeId)
                    .Select(field => new RecordMutationInput(field.Attribute, field.Proposed))
                    .ToImmutableArray(),
                new(draft.RecordId, null),
                new(RecordMutationMatch.ModelRevision, original.Revision)), null);
    }

    /// <summary>
    /// Checks that a read matches the draft's record and scope and carries a valid revision token.
    /// Only changed fields are compared. Without refreshed, each one must equal the draft's
    /// original value; with refreshed, it must equal the refreshed row's value instead.
    /// </summary>
    private static PublishedFormEditDiagnostic? CheckDraftRead(
        PublishedFormEditDraft draft,
        RecordMutationScope scope,
        RecordMutationRead? read,
        IReadOnlyDictionary<string, LegacyValue>? refreshed = null)
    {
        if (read is null || read.Scope != scope || read.Record?.Id != draft.RecordId ||
            !OpaqueQueryToken.IsValid(read.Revision))
        {
            return new(PublishedFormEditIssue.EvidenceMismatch, draft.Binding, null, null);
        }

        var values = ExchangeFieldProjection.ReadRecordValues(read.Record, "/record/values").Values;
        // If the record's values cannot be projected, the result is treated as mismatched evidence
        // rather than an empty record.
        if (values is null)
            return new(PublishedFormEditIssue.EvidenceMismatch, draft.Binding, null, null);
        foreach (var field in draft.Changes.Values)
        {
            if (!values.TryGetValue(field.Name, out var current) ||
                (refreshed is null
                    ? !current.Equals(field.Original)
                    : !refreshed.TryGetValue(field.Name, out var comparisonValue) ||
                      !current.Equals(comparisonValue)))
            {
                return new(
                    PublishedFormEditIssue.EvidenceMismatch,
                    draft.Binding,
                    field.Attribute,
                    null);
            }
        }
        return null;
    }

    /// <summary>
    /// The publication used for review is built from the pinned context and model, not from the
    /// caller's current publication.
    /// </summary>
    private SavedFilterPublication DraftPublication() => new(Revision.ModelContext, model)
    {
        Database = Database,
    };

    /// <summary>
    /// Any mutation diagnostic is wrapped as MutationReviewRejected and keeps the attribute it
    /// names.
    /// </summary>
    private static PublishedFormEditReview MutationReview(
        PublishedFormEditDraft draft,
        RecordMutationDiagnostic? issue)
        => new(draft, issue is null
            ? null
            : new(
                PublishedFormEditIssue.MutationReviewRejected,
                draft.Binding,
                issue.Attribute,
                issue));
}
