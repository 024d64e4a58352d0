using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One immediate or reached parent record in the authorized master-detail scope.</summary>
public sealed record MasterDetailKey(
    FormBindingSlot Binding,
    int ClassId,
    int RecordId);

/// <summary>Scoped parent selection. Any scope, model, form, or selection drift invalidates it.</summary>
public sealed record MasterDetailSelection(
    string Scope,
    string ModelRevision,
    string FormId,
    string FormRevision,
    long SelectionRevision,
    MasterDetailKey Master,
    ImmutableArray<MasterDetailKey> ParentKeys);

/// <summary>Descriptor-bound detail refresh.</summary>
public sealed record DetailRefreshDescriptor(
    PublishedMasterDetailBinding Binding,
    int DetailClassId,
    int MasterClassId,
    int Depth,
    MasterDetailSelection Selection,
    QueryRequest Request)
{
    /// <summary>Applies only when the current selection matches the descriptor's selection exactly.</summary>
    public bool MatchesResult(MasterDetailSelection current) =>
        Request is not null && current is not null && !current.ParentKeys.IsDefault && !Selection.ParentKeys.IsDefault &&
        current.Scope == Selection.Scope && current.ModelRevision == Selection.ModelRevision &&
        current.FormId == Selection.FormId && current.FormRevision == Selection.FormRevision &&
        current.SelectionRevision == Selection.SelectionRevision && current.Master == Selection.Master &&
        current.ParentKeys.AsSpan().SequenceEqual(Selection.ParentKeys.AsSpan());
}

/// <summary>
/// Binding and LinkAttributeId default to null, so an issue can be reported without naming a form
/// slot or link attribute.
/// </summary>
public sealed record MasterDetailDiagnostic(
    MasterDetailIssue Issue,
    FormBindingSlot? Binding = null,
    int? LinkAttributeId = null);

/// <summary>
/// Each listed refresh still has to pass MatchesResult against the current selection before it is
/// applied. Record equality compares Details by reference, so two plans with equal contents in
/// different lists are not equal.
/// </summary>
public sealed record MasterDetailRefreshPlan(
    IReadOnlyList<DetailRefreshDescriptor> Details,
    MasterDetailDiagnostic Diagnostic);
