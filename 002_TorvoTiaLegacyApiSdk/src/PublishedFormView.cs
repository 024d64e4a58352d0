/*
 * Holds the session's fixed configuration and one mutable field, state, an immutable snapshot that
 * is replaced only under gate. Each read operation checks status, validates the caller's current
 * publication, bumps Generation and switches to Loading inside the lock, then runs LoadAsync
 * outside it. Finish commits a result only if the generation is unchanged, so a late, older read
 * reports Superseded or Closed instead of overwriting newer data. Selection, refresh and tab
 * changes also invalidate or drop the edit draft, so edits are never silently applied to data that
 * has since changed.
 */
using System.Collections.Immutable;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

/// <summary>
/// 发布版表单有界始终可用读取会话：固定模型、根绑定自动读取、显式 detail 读取、
/// tab 可见性和逐状态取消。所有状态变化都返回防御复制的不可变快照。
/// </summary>
public sealed partial class PublishedFormView
{
    /// <summary>
    /// Fixed per-slot information: class, published fields by name and the root filter. OpenAsync
    /// fills ContainingTabs after the initial construction.
    /// </summary>
    private sealed record DatasetBinding(
        int ClassId,
        IReadOnlyDictionary<string, ClassField> Fields,
        QueryCondition? RootFilter)
    {
        internal ImmutableArray<string> ContainingTabs { get; init; } = [];
    }

    private readonly PublishedFormCatalog catalog;
    private readonly PublishedModelRevision model;
    private readonly PublishedMasterDetailBindings bindings;
    private readonly IReadOnlyDictionary<FormBindingSlot, DatasetBinding> datasets;
    private readonly FormBindingSlot[] roots;
    /// <summary>
    /// Maps each master slot to its detail slots. Descendants walks it.
    /// </summary>
    private readonly ILookup<FormBindingSlot, FormBindingSlot> children;
    /// <summary>
    /// Maps each tab container id to its parent id. Tabs sharing a parent are alternatives, and
    /// only one of them is active.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> tabParents;
    private readonly ImmutableArray<PublishedAttributeId> fields;
    private readonly PublishedFormViewReader reader;
    private readonly int pageSize;
    private readonly object gate = new();
    /// <summary>
    /// Replaced as a whole, and only inside lock (gate). Snapshot readers get the current instance.
    /// </summary>
    private PublishedFormViewSnapshot state;

    private PublishedFormView(
        PublishedFormViewOpening opening,
        PublishedModelRevision model,
        PublishedMasterDetailBindings bindings,
        IReadOnlyDictionary<FormBindingSlot, DatasetBinding> datasets,
        FormBindingSlot[] roots,
        IReadOnlyList<PublishedFormComponent> tabs,
        ImmutableArray<PublishedAttributeId> fields,
        ImmutableDictionary<string, JsonElement> parameters,
        PublishedFormViewReader reader)
    {
        Revision = opening.Revision;
        Database = opening.Publication.Database;
        catalog = opening.Catalog;
        this.model = model;
        this.bindings = bindings;
        this.datasets = datasets;
        this.roots = roots;
        children = bindings.Bindings.ToLookup(edge => edge.Master, edge => edge.Detail);
        tabParents = tabs.ToDictionary(tab => tab.Id, tab => tab.ParentId, StringComparer.Ordinal);
        this.fields = fields;
        Parameters = parameters;
        this.reader = reader;
        pageSize = opening.PageSize;
        // The view starts at generation 1 in Loading. The first tab of each parent group, in
        // component order, starts active because DistinctBy keeps the first occurrence.
        state = new(
            1,
            PublishedFormViewStatus.Loading,
            ImmutableDictionary<FormBindingSlot, PublishedFormViewDataset>.Empty,
            ImmutableDictionary<FormBindingSlot, int>.Empty,
            tabs.DistinctBy(tab => tab.ParentId)
                .Select(tab => tab.Id)
                .ToImmutableHashSet(StringComparer.Ordinal),
            null);
    }

    /// <summary>
    /// 已通过树构建和 revision 操作校验的表单修订身份。外部代码不能手工提供
    /// <see cref="PublishedFormSessionRevision.FormRevision"/> 并打开会话。
    /// </summary>
    public PublishedFormSessionRevision Revision { get; }

    /// <summary>当前会话所绑定的数据库别名；刷新不会替换它。</summary>
    public string Database { get; }

    /// <summary>初始化时捕获的调用方参数副本；随每次页面读取传给读取委托。</summary>
    public ImmutableDictionary<string, JsonElement> Parameters { get; }

    /// <summary>会话接受时的表单目录版本；它只用于后续输入和命令校验。</summary>
    public string CatalogRevision => catalog.CatalogRevision;

    /// <summary>
    /// 读取构造时已校验的编译表单 schema。
    /// </summary>
    public PublishedFormSchema ReadSchema()
        => catalog.ReadForm(Revision.FormId, Revision.FormRevision)!;

    /// <summary>当前不可变状态快照。每次变化 generation 后旧读取不能发布。</summary>
    public PublishedFormViewSnapshot Snapshot { get { lock (gate) return state; } }

    /// <summary>选择业务对象；缺失或不在当前加载页的键保持选择不变并报告无效选择。</summary>
    public Task<PublishedFormViewUpdate> SelectAsync(
        FormBindingSlot binding,
        int? recordId,
        SavedFilterPublication current,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(binding);
        return ChangeAsync(current, binding, recordId, cancellationToken);
    }

    /// <summary>重读每个根 detail 图。新生成发布后，旧读取只报告 superseded。</summary>
    public Task<PublishedFormViewUpdate> RefreshAsync(
        SavedFilterPublication current,
        CancellationToken cancellationToken = default)
        => ChangeAsync(current, null, null, cancellationToken);

    /// <summary>
    /// 追加一个 detail 的下一 opaque 页。游标、当前父 key 与读取 generation 必须同时有效，
    /// 否则只报告无数据合并的状态变化；成功时新行拼接到原游标之后。
    /// </summary>
    public async Task<PublishedFormViewUpdate> LoadNextPageAsync(
        FormBindingSlot binding,
        SavedFilterPublication current,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(binding);
        PublishedFormViewSnapshot start;
        lock (gate)
        {
            if (state.Status == PublishedFormViewStatus.Closed)
                return new(state, new(PublishedFormViewIssue.Closed, null));
            if (state.Status == PublishedFormViewStatus.RequiresRefresh)
                return new(state, state.Diagnostic);
            cancellationToken.ThrowIfCancellationRequested();
            // A continuation is refused while any load is running, rather than superseding it.
            if (state.Status == PublishedFormViewStatus.Loading)
                return new(state, new(PublishedFormViewIssue.ReadInProgress, binding));
            // The dataset must be loaded and, for a detail, its master record must still be the
            // selected one. Otherwise the continuation belongs to data the user has moved away
            // from.
            if (!state.Datasets.TryGetValue(binding, out var dataset) ||
                dataset.Master is { } master &&
                state.Selections.GetValueOrDefault(master.Binding) != master.RecordId)
            {
                return new(state, new(PublishedFormViewIssue.InvalidPage, binding));
            }
            // With no further page, nothing happens: no generation bump and no diagnostic.
            if (dataset.Continuation is null)
                return new(state, null);
            // A publication mismatch moves the view to RequiresRefresh with a new generation
            // instead of reading.
            var mismatch = ValidateCurrent(current);
            if (mismatch is not null)
            {
                state = state with
                {
                    Generation = state.Generation + 1,
                    Status = PublishedFormViewStatus.RequiresRefresh,
                    Diagnostic = mismatch,
                };
                return new(state, mismatch);
            }
            state = state with
            {
                Generation = state.Generation + 1,
                Status = PublishedFormViewStatus.Loading,
                Diagnostic = null,
            };
            start = state;
        }
        return await LoadAsync(start, false, cancellationToken, binding).ConfigureAwait(false);
    }

    /// <summary>
    /// 按稳定容器标识切换 tab；同一容器只保留一个 active id。不在切换时读取页面。
    /// </summary>
    public PublishedFormViewUpdate SelectTab(string componentId)
    {
        lock (gate)
        {
            if (state.Status == PublishedFormViewStatus.Closed)
                return new(state, new(PublishedFormViewIssue.Closed, null));
            if (componentId is null || !tabParents.TryGetValue(componentId, out var parent))
                return new(state, new(PublishedFormViewIssue.InvalidTab, null));
            // For tabs A and B sharing parent P with A active, SelectTab(B) removes A and adds B.
            // Selecting an already active tab keeps it.
            var previous = state.ActiveTabs.Where(id => tabParents[id] == parent);
            state = state with { ActiveTabs = state.ActiveTabs.Except(previous).Add(componentId) };
            // If the switch hides the draft's binding, the draft is dropped or marked
            // BindingHidden.
            if (state.EditDraft is { } current && !IsBindingVisible(current.Binding))
                InvalidateEditDraft(PublishedFormEditConflict.BindingHidden);
            return new(state, null);
        }
    }

    /// <summary>关闭并丢弃内存会话；不写业务数据，也不保留导航、页或父子选择。</summary>
    public PublishedFormViewSnapshot Close()
    {
        lock (gate)
        {
            // Close is idempotent. The generation bump makes Finish report Closed to any load
            // still in flight.
            if (state.Status != PublishedFormViewStatus.Closed)
            {
                // A new snapshot is built instead of using with, so any property not passed here
                // takes its default value.
                state = new(
                    state.Generation + 1,
                    PublishedFormViewStatus.Closed,
                    state.Datasets.Clear(),
                    state.Selections.Clear(),
                    state.ActiveTabs.Clear(),
                    null);
            }
            return state;
        }
    }

    /// <summary>
    /// A null binding means a full refresh. Otherwise this is a selection, and a null recordId
    /// clears it.
    /// </summary>
    private async Task<PublishedFormViewUpdate> ChangeAsync(
        SavedFilterPublication current,
        FormBindingSlot? binding,
        int? recordId,
        CancellationToken cancellationToken)
    {
        PublishedFormViewSnapshot start;
        lock (gate)
        {
            if (state.Status == PublishedFormViewStatus.Closed)
                return new(state, new(PublishedFormViewIssue.Closed, null));
            if (state.Status == PublishedFormViewStatus.RequiresRefresh)
                return new(state, state.Diagnostic);
            cancellationToken.ThrowIfCancellationRequested();
            var mismatch = ValidateCurrent(current);
            if (mismatch is not null)
            {
                InvalidateEditDraft(PublishedFormEditConflict.PublicationChanged);
                state = state with
                {
                    Generation = state.Generation + 1,
                    Status = PublishedFormViewStatus.RequiresRefresh,
                    Diagnostic = mismatch,
                };
                return new(state, mismatch);
            }
            // A requested record must be in that dataset's loaded rows. Clearing only needs the
            // dataset to exist.
            if (binding is not null &&
                (!state.Datasets.TryGetValue(binding, out var selectedDataset) ||
                 (recordId is { } requested && !ContainsRecord(selectedDataset, requested))))
            {
                return new(state, new(PublishedFormViewIssue.InvalidSelection, binding));
            }
            // Only a real change of selection clears descendant datasets and selections.
            // Reselecting the same id keeps them.
            if (binding is not null && state.Selections.GetValueOrDefault(binding) != recordId)
            {
                var stale = Descendants(binding).ToArray();
                state = state with
                {
                    Datasets = state.Datasets.RemoveRange(stale),
                    Selections = recordId is { } id
                        ? state.Selections.RemoveRange(stale).SetItem(binding, id)
                        : state.Selections.RemoveRange(stale).Remove(binding),
                };
            }
            // This runs on every select or refresh, so any draft with changes is marked
            // SelectionUpdated or Refreshed, even if the selection was on another binding.
            InvalidateEditDraft(binding is null
                ? PublishedFormEditConflict.Refreshed
                : PublishedFormEditConflict.SelectionUpdated);
            state = state with
            {
                Generation = state.Generation + 1,
                Status = PublishedFormViewStatus.Loading,
                Diagnostic = null,
            };
            start = state;
        }
        // A refresh rereads every dataset. A selection reads only datasets that are missing or
        // have a different master.
        return await LoadAsync(start, binding is null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Depth-first list of all details below a binding, nearest first. It ends because OpenAsync
    /// rejects cycles and chains deeper than four.
    /// </summary>
    private IEnumerable<FormBindingSlot> Descendants(FormBindingSlot binding)
    {
        foreach (var child in children[binding])
        {
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }

    private bool IsCurrent(long generation)
    {
        lock (gate) return state.Generation == generation;
    }

    /// <summary>
    /// Commits a load's outcome for the given generation. A stale generation changes nothing and
    /// reports Closed or Superseded.
    /// </summary>
    private PublishedFormViewUpdate Finish(
        long generation,
        PublishedFormViewDiagnostic? diagnostic,
        ImmutableDictionary<FormBindingSlot, PublishedFormViewDataset>? loaded = null,
        ImmutableDictionary<FormBindingSlot, int>? selected = null,
        CancellationToken cancellationToken = default,
        FormBindingSlot? filterBinding = null,
        ImmutableDictionary<FormBindingSlot, PublishedFormViewSavedFilter>? appliedFilters = null)
    {
        lock (gate)
        {
            if (state.Generation != generation)
                return new(state, new(
                    state.Status == PublishedFormViewStatus.Closed
                        ? PublishedFormViewIssue.Closed
                        : PublishedFormViewIssue.Superseded,
                    null));
            cancellationToken.ThrowIfCancellationRequested();
            // On a filter load, a failure that needs refresh invalidates the draft as
            // PublicationChanged. A success invalidates a draft on the filtered binding or any
            // binding below it.
            if (filterBinding is not null)
            {
                if (diagnostic?.RequiresRefresh == true)
                    InvalidateEditDraft(PublishedFormEditConflict.PublicationChanged);
                else if (diagnostic is null && state.EditDraft is { } current &&
                    (current.Binding == filterBinding ||
                     Descendants(filterBinding).Contains(current.Binding)))
                    InvalidateEditDraft(PublishedFormEditConflict.FilterUpdated);
            }
            // No diagnostic means Ready, a diagnostic requiring refresh means RequiresRefresh, and
            // anything else means ReadFailed. Applied filters are replaced only when a filter load
            // succeeds.
            state = state with
            {
                Status = diagnostic is null ? PublishedFormViewStatus.Ready
                    : diagnostic.RequiresRefresh ? PublishedFormViewStatus.RequiresRefresh
                    : PublishedFormViewStatus.ReadFailed,
                Diagnostic = diagnostic,
                Datasets = loaded ?? state.Datasets,
                Selections = selected ?? state.Selections,
                AppliedFilters = diagnostic is null && filterBinding is not null
                    ? appliedFilters!
                    : state.AppliedFilters,
            };
            return new(state, diagnostic);
        }
    }

    private static bool ContainsRecord(PublishedFormViewDataset dataset, int id)
        => dataset.Rows.Any(row => row.Id == id);
}
