/*
 * Applies or clears a saved filter on one root binding and reloads that root's subtree from the
 * first page. Under the lock it checks status, root membership and the caller's current
 * publication, and builds the condition to apply. It then bumps the generation to Loading and
 * prepares a start snapshot. LoadAsync reads outside the lock, and Finish stores the new
 * applied-filter map only if that load succeeds.
 */
using System.Collections.Immutable;
using System.Linq;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public sealed partial class PublishedFormView
{
    /// <summary>
    /// 为一个根 detail 应用候选已保存过滤条件并从第一页重载。控件只是调用方；
    /// 复审与读取都使用此会话接受时的四元组和 binding。
    /// </summary>
    public Task<PublishedFormViewUpdate> ApplySavedFilterAsync(
        FormBindingSlot binding,
        SavedFilterCatalog filters,
        SavedFilterRevision revision,
        SavedFilterPublication current,
        CancellationToken cancellationToken = default)
        => ChangeSavedFilterAsync(
            binding,
            current,
            filters,
            revision,
            false,
            cancellationToken);

    /// <summary>清除该根 binding 的已保存过滤条件并从第一页重载原始根读取参数。</summary>
    public Task<PublishedFormViewUpdate> ClearSavedFilterAsync(
        FormBindingSlot binding,
        SavedFilterPublication current,
        CancellationToken cancellationToken = default)
        => ChangeSavedFilterAsync(
            binding,
            current,
            null,
            null,
            true,
            cancellationToken);

    private async Task<PublishedFormViewUpdate> ChangeSavedFilterAsync(
        FormBindingSlot binding,
        SavedFilterPublication current,
        SavedFilterCatalog? filters,
        SavedFilterRevision? revision,
        bool clear,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        PublishedFormViewSnapshot start;
        lock (gate)
        {
            if (state.Status == PublishedFormViewStatus.Closed)
                return new(state, new(PublishedFormViewIssue.Closed, null));
            // A view waiting for refresh returns its stored diagnostic and changes nothing.
            if (state.Status == PublishedFormViewStatus.RequiresRefresh)
                return new(state, state.Diagnostic);
            cancellationToken.ThrowIfCancellationRequested();
            // Only root bindings take saved filters. Detail bindings are driven by their master's
            // selection.
            if (!Array.Exists(roots, root => root == binding))
                return new(state, new(
                    PublishedFormViewIssue.InvalidRootBinding,
                    binding));
            // A publication mismatch moves the whole view to RequiresRefresh with a new
            // generation. Any read still in flight will then finish as Superseded.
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
            // The map starts without this binding, so clearing needs no extra step and applying
            // re-adds it.
            var applied = state.AppliedFilters.Remove(binding);
            if (!clear)
            {
                if (filters is null || revision is null)
                    return new(
                        state,
                        new(PublishedFormViewIssue.InvalidSavedFilter, binding)
                        {
                            FilterConflict = new(
                                SavedFilterCatalogIssue.RevisionNotFound),
                        });
                if (!string.Equals(filters.Database, Database, StringComparison.Ordinal))
                    return new(
                        state,
                        new(PublishedFormViewIssue.InvalidSavedFilter, binding)
                        {
                            FilterConflict = new(
                                SavedFilterCatalogIssue.DatabaseConflict),
                        });
                // Reuse is checked against the caller's current publication, the requested
                // revision and the root's class.
                var reuse = filters.FindForReuse(
                    current,
                    revision,
                    datasets[binding].ClassId);
                if (reuse.Diagnostic is { } issue)
                    return new(
                        state,
                        new(PublishedFormViewIssue.InvalidSavedFilter, binding)
                        {
                            FilterConflict = issue,
                        });
                var saved = reuse.Validation.GetReusableCondition();
                var root = datasets[binding].RootFilter;
                // With a root filter R and a saved condition S, the applied condition is and(R,
                // S). Without a root filter it is S alone.
                var combined = root is null ? saved
                    : new QueryCondition("and", null, null)
                    {
                        Terms = ImmutableArray.Create(root, saved),
                    };
                if (!combined.IsValid())
                    return new(
                        state,
                        new(PublishedFormViewIssue.InvalidCombinedFilter, binding));
                applied = applied.Add(binding, new(revision, combined));
            }
            // Only generation, status and diagnostic change in state now. The new filters and the
            // dropped datasets exist only in start, so a failed load leaves the previous filters
            // and data in place.
            state = state with
            {
                Generation = state.Generation + 1,
                Status = PublishedFormViewStatus.Loading,
                Diagnostic = null,
            };
            // Removing the binding and all its descendants makes LoadAsync read them again. Other
            // roots keep their captured pages because reload is false.
            start = state with
            {
                AppliedFilters = applied,
                Datasets = state.Datasets.RemoveRange(Descendants(binding).Prepend(binding)),
            };
        }
        // Passing binding as filterBinding is what lets Finish commit start.AppliedFilters and
        // invalidate a draft under this binding.
        return await LoadAsync(start, false, cancellationToken, null, binding);
    }
}
