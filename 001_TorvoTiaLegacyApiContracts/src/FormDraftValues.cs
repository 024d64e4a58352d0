/*
 * Immutable records describing a property edit and the outcomes of editing, publishing and
 * reopening a form draft; each result pairs its payload with an optional issue and adds detail
 * through init-only properties.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record FormDraftPropertyEdit(
    string Name,
    JsonElement Value);

public sealed record FormDraftDependentReference(
    string TargetComponentId,
    string Path);

/// <summary>
/// The draft is non-nullable here, so an edit result carries a draft even when Issue is set.
/// </summary>
public sealed record FormDraftEditResult(
    PublishedFormDraft Draft,
    FormDraftEditIssue? Issue)
{
    public IReadOnlyList<FormDraftDependentReference> DependentReferences { get; init; } =
        System.Array.Empty<FormDraftDependentReference>();

    public PublishedFormDiagnostic? ComponentDiagnostic { get; init; }

    public SavedFilterValidation? FilterValidation { get; init; }
}

public sealed record FormDraftPublishResult(
    PublishedFormCatalog? Catalog,
    string? FormRevision,
    FormDraftPublishIssue? Issue)
{
    /// <summary>
    /// Defaults to an empty array, not null, when the initializer omits it.
    /// </summary>
    public IReadOnlyList<PublishedFormDiagnostic> Diagnostics { get; init; } =
        System.Array.Empty<PublishedFormDiagnostic>();
}

public sealed record FormDraftReopenResult(
    PublishedFormDraft? Draft,
    FormDraftReopenIssue? Issue)
{
    public IReadOnlyList<PublishedFormDiagnostic> Diagnostics { get; init; } =
        System.Array.Empty<PublishedFormDiagnostic>();

    public SavedFilterValidation? FilterValidation { get; init; }
}
