/*
 * Pairs an edit draft with an optional diagnostic; the init-only Plan and Comparison stay null
 * unless set.
 */
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public sealed record PublishedFormEditReview(
    PublishedFormEditDraft Draft,
    PublishedFormEditDiagnostic? Diagnostic = null)
{
    public RecordMutationInputPlan? Plan { get; init; }

    public RecordMutationConflictReview? Comparison { get; init; }
}
