/*
 * Checks that a master-detail selection agrees with the published form, the binding edges and the
 * model revision, then lists every detail binding reachable below the selected master as refresh
 * descriptors. Form components are flattened into a slot map, and binding edges are keyed by their
 * detail slot. The selection's parent keys plus its master are walked as a root-to-master chain
 * that must follow those edges. Planning then recurses depth-first through the edges grouped by
 * master, with local functions sharing the slot map, the model index and the output list. Every
 * failure returns an empty plan with one diagnostic, while success returns the descriptors and no
 * diagnostic.
 */
using System.Buffers;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Plans hydration of in-memory detail ranges beneath one ordered master path.</summary>
public static class MasterDetailRefreshPlanner
{
    /// <summary>
    /// Caps both the number of parent keys and the depth of any planned detail. With two parent
    /// keys, direct details sit at depth 3 and grandchildren at depth 4.
    /// </summary>
    const int MaximumPathDepth = 4;

    public static MasterDetailRefreshPlan Plan(
        PublishedFormCatalog forms,
        PublishedMasterDetailBindings publication,
        PublishedModelRevision model,
        MasterDetailSelection selection)
    {
        if (forms is null || publication?.Bindings is null || model is null)
            return Failed(new MasterDetailDiagnostic(MasterDetailIssue.PublicationMissing));
        // A default ImmutableArray must be rejected here, because the later Length, Any and Add
        // calls on it would throw.
        if (selection is null
            || selection.SelectionRevision <= 0
            || selection.ParentKeys.IsDefault
            || !IsKey(selection.Master)
            || string.IsNullOrWhiteSpace(selection.Scope)
            || string.IsNullOrWhiteSpace(selection.ModelRevision)
            || string.IsNullOrWhiteSpace(selection.FormId)
            || string.IsNullOrWhiteSpace(selection.FormRevision))
        {
            return Failed(new MasterDetailDiagnostic(MasterDetailIssue.InvalidSelection));
        }
        if (selection.ParentKeys.Length > MaximumPathDepth)
            return Failed(new MasterDetailDiagnostic(MasterDetailIssue.DepthExceeded, selection.Master.Binding));
        if (selection.ParentKeys.Any(key => !IsKey(key)))
            return Failed(new MasterDetailDiagnostic(MasterDetailIssue.InvalidSelection));
        // Revisions are compared with ordinal string equality, so any difference in case or
        // whitespace counts as a mismatch.
        if (selection.Scope != publication.Scope
            || selection.ModelRevision != publication.ModelRevision
            || selection.ModelRevision != model.ModelRevision
            || selection.ModelRevision != forms.ModelRevision
            || selection.FormId != publication.FormId
            || selection.FormRevision != publication.FormRevision)
        {
            return Failed(new MasterDetailDiagnostic(MasterDetailIssue.PublicationMismatch));
        }
        var components = forms.ReadForm(selection.FormId, selection.FormRevision)?.Components;
        if (components is null)
            return Failed(new MasterDetailDiagnostic(MasterDetailIssue.FormNotPublished));
        // Compatibility issues go into a list that is then discarded, so only a null index stops
        // planning.
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(model,
            PublishedModelEvidenceSource.CurrentModel,
            new List<PublishedModelCompatibilityIssue>());
        if (index is null)
            return Failed(new MasterDetailDiagnostic(MasterDetailIssue.RelationshipMetadataMissing));

        var slots = new Dictionary<FormBindingSlot, (int ClassId, int ComponentIndex)>();
        for (var c = 0; c < components.Count; c++)
        {
            var component = components[c];
            foreach (var binding in component.Bindings ?? Array.Empty<PublishedFormBinding>())
            {
                // Only bindings with a null AttributeId become slots, and the component's position
                // is kept for ordering details later. A repeated component and slot pair makes
                // Dictionary.Add throw rather than return a diagnostic.
                if (binding is { AttributeId: null })
                    slots.Add(new FormBindingSlot(component.Id, binding.Slot), (binding.ClassId, c));
            }
        }
        var edges = new Dictionary<FormBindingSlot, PublishedMasterDetailBinding>();
        foreach (var edge in publication.Bindings)
        {
            // Any malformed edge fails the whole plan. The diagnostic reads edge?.Detail because
            // the edge itself may be null.
            if (edge is null || !IsSlot(edge.Master) || !IsSlot(edge.Detail) || edge.LinkAttributeId == 0)
                return Failed(new MasterDetailDiagnostic(MasterDetailIssue.InvalidBinding, edge?.Detail, edge?.LinkAttributeId));
            // A detail slot may have only one master. A second edge for the same detail is
            // reported as an ambiguous binding.
            if (!edges.TryAdd(edge.Detail, edge))
                return Failed(new MasterDetailDiagnostic(MasterDetailIssue.AmbiguousBinding, edge.Detail));
        }
        // The chain runs root first and master last. Add returns a new array and leaves ParentKeys
        // unchanged.
        var chain = selection.ParentKeys.Add(selection.Master);
        for (var i = 0; i < chain.Length; i++)
        {
            var key = chain[i];
            if (!slots.TryGetValue(key.Binding, out var slot) || !index.Classes.ContainsKey(slot.ClassId))
                return Failed(new MasterDetailDiagnostic(MasterDetailIssue.BindingNotPublished, key.Binding));
            // The key's ClassId must equal the class its own slot is bound to, not just any
            // indexed class.
            if (slot.ClassId != key.ClassId)
                return Failed(new MasterDetailDiagnostic(MasterDetailIssue.InvalidSelection, key.Binding));
            var edge = edges.GetValueOrDefault(key.Binding);
            // The first key is the root, so it must not be the detail of any edge.
            if (i == 0)
            {
                if (edge is not null)
                    return Failed(new MasterDetailDiagnostic(MasterDetailIssue.ParentChainMismatch, key.Binding));
                continue;
            }
            // Each later key must be the detail of an edge whose master is the previous key's
            // slot. For example, a chain A, B, C needs the edges A→B and B→C.
            if (edge is null || edge.Master != chain[i - 1].Binding)
                return Failed(new MasterDetailDiagnostic(MasterDetailIssue.ParentChainMismatch, key.Binding));
            if (ValidateRelationship(index, edge, out _) is { } failed)
                return Failed(failed);
        }
        // Children of one master are ordered by their detail component's position in the form,
        // with unknown slots last, then by ComponentId and Slot ordinally.
        var children = edges.Values.OrderBy(edge => slots.TryGetValue(edge.Detail, out var slot)
            ? slot.ComponentIndex : int.MaxValue)
            .ThenBy(edge => edge.Detail.ComponentId, StringComparer.Ordinal)
            .ThenBy(edge => edge.Detail.Slot, StringComparer.Ordinal)
            .ToLookup(edge => edge.Master);
        var plan = new List<DetailRefreshDescriptor>();
        var anchorDepth = selection.ParentKeys.Length;
        // This calls the two-argument local Plan, which shadows this method inside its body. The
        // master itself is never added to the plan, only its descendants.
        if (Plan(selection.Master.Binding, anchorDepth + 1) is { } modelFailure)
            return Failed(modelFailure);
        return new MasterDetailRefreshPlan(Array.AsReadOnly(plan.ToArray()), null);

        MasterDetailDiagnostic? Plan(FormBindingSlot master, int depth)
        {
            // Indexing the lookup with a slot that has no details yields an empty sequence, which
            // ends that branch.
            foreach (var edge in children[master])
            {
                // Each detail has a single master, so a cycle in the edges can only recurse until
                // depth passes MaximumPathDepth, where it stops with DepthExceeded.
                if (depth > MaximumPathDepth)
                    return new MasterDetailDiagnostic(MasterDetailIssue.DepthExceeded, edge.Detail, edge.LinkAttributeId);
                if (ValidateRelationship(index, edge, out var link) is { } failed)
                    return failed;
                // Only direct details of the selected master get a query, reverse-linked from the
                // master's RecordId through the edge's link attribute. Deeper details get null.
                QueryRequest? query = depth == anchorDepth + 1
                    ? new QueryRequest(100, null, null)
                    {
                        ReverseLink = new QueryReverseLink(link.MasterClassId, selection.Master.RecordId, edge.LinkAttributeId),
                        IncludeRecordIds = true
                    }
                    : null;
                // Each descriptor is added before recursing, so every detail comes before its own
                // descendants in the plan.
                plan.Add(new DetailRefreshDescriptor(edge, link.DetailClassId, link.MasterClassId, depth,
                    selection, query));
                // The first failure in any branch aborts the whole walk, and descriptors already
                // added are dropped because Failed returns an empty list.
                if (Plan(edge.Detail, depth + 1) is { } childFailure)
                    return childFailure;
            }
            return null;
        }

        // Resolves both ends of an edge to the classes of their slots, then checks the link
        // attribute between them. The link stays default on failure.
        MasterDetailDiagnostic? ValidateRelationship(
            PublishedModelCompatibilityAnalyzer.ModelIndex modelIndex,
            PublishedMasterDetailBinding edge,
            out (int MasterClassId, int DetailClassId) link)
        {
            link = default;
            if (!slots.TryGetValue(edge.Master, out var master) || !modelIndex.Classes.TryGetValue(master.ClassId, out var masterClass))
                return new MasterDetailDiagnostic(MasterDetailIssue.BindingNotPublished, edge.Master, edge.LinkAttributeId);
            if (!slots.TryGetValue(edge.Detail, out var detail) || !modelIndex.Classes.TryGetValue(detail.ClassId, out var detailClass))
                return new MasterDetailDiagnostic(MasterDetailIssue.BindingNotPublished, edge.Detail, edge.LinkAttributeId);
            // The class name is needed here because this local function hides the static overload
            // of the same name.
            var failure = MasterDetailRefreshPlanner.ValidateRelationship(modelIndex, edge, masterClass, detailClass);
            if (failure is not null)
                return failure;
            link = (masterClass.Id, detailClass.Id);
            return null;
        }
    }

    static MasterDetailRefreshPlan Failed(MasterDetailDiagnostic diagnostic)
        => new(Array.Empty<DetailRefreshDescriptor>(), diagnostic);

    /// <summary>
    /// Maps the resolver result to a diagnostic on the detail slot, with target as the master class
    /// and source as the detail class. Any issue not matched here becomes RelationshipMismatch.
    /// </summary>
    internal static MasterDetailDiagnostic? ValidateRelationship(
        PublishedModelCompatibilityAnalyzer.ModelIndex index,
        PublishedMasterDetailBinding edge,
        ClassModel? target,
        ClassModel? source)
    {
        var issue = PublishedRelationMetadata.Resolve(index, source, target, edge.LinkAttributeId,
            true, out _);
        return issue switch
        {
            null => null,
            PublishedRelationIssue.MetadataMissing =>
                new MasterDetailDiagnostic(MasterDetailIssue.RelationshipMetadataMissing, edge.Detail, edge.LinkAttributeId),
            PublishedRelationIssue.NotPublished =>
                new MasterDetailDiagnostic(MasterDetailIssue.RelationshipNotPublished, edge.Detail, edge.LinkAttributeId),
            _ => new MasterDetailDiagnostic(MasterDetailIssue.RelationshipMismatch, edge.Detail, edge.LinkAttributeId)
        };
    }

    internal static bool IsSlot(FormBindingSlot slot) => slot is not null
        && !string.IsNullOrWhiteSpace(slot.ComponentId) && !string.IsNullOrWhiteSpace(slot.Slot);

    /// <summary>
    /// A key needs a nonzero ClassId, a nonzero RecordId and a valid slot, so zero is treated as
    /// absent.
    /// </summary>
    internal static bool IsKey(MasterDetailKey key)
        => key is not null && key.ClassId != 0 && key.RecordId != 0 && IsSlot(key.Binding);
}
