/*
 * Records that carry the results of a published form view. A dataset holds query rows for one
 * class and master key, plus an internal paging continuation. A snapshot maps binding slots to
 * datasets, selections and applied filters, next to its generation, status, tabs and optional edit
 * draft. The open and update results pair a view or snapshot with a diagnostic.
 */
using TorvoTia.LegacyApi.Contracts;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Sdk;

public sealed record PublishedFormViewDataset(
    int ClassId,
    MasterDetailKey Master,
    string SnapshotRevision,
    bool HasMore,
    ImmutableArray<QueryRow> Rows)
{
    /// <summary>
    /// Internal, so code outside this assembly can neither read nor set the paging state.
    /// </summary>
    internal PageContinuation? Continuation { get; init; }

    /// <summary>
    /// Pairs the request that produced the page with the cursor strings already seen; as a set, a
    /// repeated cursor is stored once.
    /// </summary>
    internal sealed record PageContinuation(QueryRequest Request, ImmutableHashSet<string> SeenCursors);
}

/// <summary>Immutable point-in-time state for a published form workbench.</summary>
public sealed record PublishedFormViewSnapshot(
    long Generation,
    PublishedFormViewStatus Status,
    ImmutableDictionary<FormBindingSlot, PublishedFormViewDataset> Datasets,
    ImmutableDictionary<FormBindingSlot, int> Selections,
    ImmutableHashSet<string> ActiveTabs,
    PublishedFormViewDiagnostic? Diagnostic = null)
{
    public PublishedFormEditDraft? EditDraft { get; init; }

    /// <summary>
    /// Defaults to empty, so a snapshot made without filters still has a non-null map.
    /// </summary>
    public ImmutableDictionary<FormBindingSlot, PublishedFormViewSavedFilter> AppliedFilters { get; init; } =
        ImmutableDictionary<FormBindingSlot, PublishedFormViewSavedFilter>.Empty;
}

public sealed record PublishedFormViewSavedFilter(
    SavedFilterRevision Revision,
    QueryCondition EffectiveCondition);

public sealed record PublishedFormViewOpenResult(
    PublishedFormView View,
    PublishedFormViewDiagnostic Diagnostic);

public sealed record PublishedFormViewUpdate(
    PublishedFormViewSnapshot Snapshot,
    PublishedFormViewDiagnostic Diagnostic);
