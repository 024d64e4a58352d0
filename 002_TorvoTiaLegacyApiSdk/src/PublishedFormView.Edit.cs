/*
 * Opens an edit draft for one selected record, under the view's lock, and returns either the new
 * draft or a diagnostic but never both. The checks run in a fixed order, so a closed view or an
 * existing draft is reported before generation, readiness, selection and tab visibility. The draft
 * pins the generation and the dataset's snapshot revision so that later steps can tell when it has
 * gone stale.
 */
using System.Collections.Immutable;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public sealed partial class PublishedFormView
{
    public PublishedFormEditUpdate BeginEditDraft(
        FormBindingSlot binding,
        int recordId,
        long expectedGeneration)
    {
        lock (gate)
        {
            if (state.Status == PublishedFormViewStatus.Closed)
            {
                return new(null, new(
                    PublishedFormEditIssue.Closed,
                    binding,
                    null,
                    null));
            }
            // Only one draft can be open at a time. If the open draft already carries a conflict,
            // it is reported as stale instead, and the diagnostic names that draft's binding
            // rather than the requested one.
            if (state.EditDraft is { } activeDraft)
            {
                return new(null, new(
                    activeDraft.Conflict is null
                        ? PublishedFormEditIssue.DraftAlreadyOpen
                        : PublishedFormEditIssue.DraftStale,
                    activeDraft.Binding,
                    null,
                    null));
            }
            // Through expectedGeneration, a caller that planned the edit from an older snapshot is
            // refused once any reload, selection or filter change has bumped the generation.
            if (expectedGeneration != state.Generation)
            {
                return new(null, new(
                    PublishedFormEditIssue.GenerationMismatch,
                    binding,
                    null,
                    null));
            }
            if (state.Status != PublishedFormViewStatus.Ready)
            {
                return new(null, new(
                    PublishedFormEditIssue.ViewNotReady,
                    binding,
                    null,
                    null));
            }
            if (SelectedRow(binding, recordId) is null)
            {
                return new(null, new(
                    PublishedFormEditIssue.RecordNotSelected,
                    binding,
                    null,
                    null));
            }
            if (!IsBindingVisible(binding))
            {
                return new(null, new(
                    PublishedFormEditIssue.BindingHidden,
                    binding,
                    null,
                    null));
            }
            // The draft starts with no changes and no conflict. Indexing state.Datasets[binding]
            // is safe here because SelectedRow has just found that dataset.
            PublishedFormEditDraft draft = new(
                Revision,
                Database,
                binding,
                recordId,
                state.Generation,
                state.Datasets[binding].SnapshotRevision,
                ImmutableDictionary<PublishedAttributeId, PublishedFormEditField>.Empty,
                null);
            // This exact instance must be the one kept in state, because CheckDraftSnapshot later
            // compares drafts by reference.
            state = state with { EditDraft = draft };
            return new(draft, null);
        }
    }
}
