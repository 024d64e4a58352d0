/*
 * Defines the data exchanged when a proposed model draft is reconciled against the current one.
 * Conflicts pair a location with its base, proposed and current JSON values. A resolution picks a
 * side for each location under a review's id. A review holds both drafts and the conflicts found
 * between them.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public readonly record struct ModelDraftReconciliationLocation(
    int ClassId,
    int? AttributeId,
    ModelDraftReconciliationProperty Property)
{
    /// <summary>
    /// Builds a location with a null AttributeId, for a property of the class itself rather than of
    /// one attribute.
    /// </summary>
    public ModelDraftReconciliationLocation(int ClassId, ModelDraftReconciliationProperty Property)
        : this(ClassId, null, Property)
    {
    }
}

public sealed record ModelDraftReconciliationConflict(
    ModelDraftReconciliationLocation Location,
    JsonElement Base,
    JsonElement Proposed,
    JsonElement Current);

public sealed record ModelDraftReconciliationChoice(
    ModelDraftReconciliationLocation Location,
    ModelDraftReconciliationSide Side);

public sealed record ModelDraftReconciliationResolution(
    string ReviewId,
    IReadOnlyList<ModelDraftReconciliationChoice> Choices);

public sealed record ModelDraftReconciliationDiagnostic(
    ModelDraftIssue Code,
    ModelDraftReconciliationLocation? Location = null)
{
    /// <summary>
    /// These optional details are set through init, and only when they apply to the diagnostic's
    /// code.
    /// </summary>
    public ModelDraftReconciliationConflict? Conflict { get; init; }
    public ModelDraftReconciliationLocation? CollidingLocation { get; init; }
    public ModelDraftFieldRemovalPreflight? RemovalPreflight { get; init; }
    public PublishedModelCompatibility? Compatibility { get; init; }
}

public sealed record ModelDraftReconciliationReviewResult(
    ModelDraftReconciliationReview Review,
    ModelDraftReconciliationDiagnostic Diagnostic = null);

public sealed record ModelDraftReconciliationResult(
    PublishedModelDraft Draft,
    ModelDraftReconciliationDiagnostic Diagnostic = null);

public sealed class ModelDraftReconciliationReview
{
    /// <summary>
    /// Each new review gets a fresh id; the "N" format gives 32 hex digits without hyphens.
    /// </summary>
    public string ReviewId { get; } = Guid.NewGuid().ToString("N");

    internal ModelDraftReconciliationReview(
        PublishedModelDraft proposed,
        PublishedModelDraft current,
        ImmutableArray<ModelDraftReconciliationConflict> conflicts)
    {
        Proposed = proposed;
        Current = current;
        Conflicts = conflicts;
    }

    /// <summary>
    /// The drafts stay internal, so outside callers see only the revisions and conflicts below.
    /// </summary>
    internal PublishedModelDraft Proposed { get; }
    internal PublishedModelDraft Current { get; }
    public string ModelContext => Proposed.ModelContext;
    public string BaseModelRevision => Proposed.BaseModelRevision;
    public string ProposedDraftRevision => Proposed.DraftRevision;
    /// <summary>
    /// The current revision comes from the current draft's BaseModelRevision.
    /// </summary>
    public string CurrentModelRevision => Current.BaseModelRevision;
    public ImmutableArray<ModelDraftReconciliationConflict> Conflicts { get; }
}
