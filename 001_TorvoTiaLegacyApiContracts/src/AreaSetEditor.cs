/*
 * Validates and edits immutable area sets, which are lists of record-keyed polygon shapes tied to
 * a master-detail scope of a published form and model, and turns a polygon pick into a
 * master-detail selection plan. Each public entry first checks the scope against the form catalog,
 * bindings and model (ValidateScope). It then locates or checks the set (FindValidatedSet,
 * ValidateSet) and only then acts. Rejections come back as an AreaSetDiagnostic inside the result,
 * and edits return the caller's sets unchanged alongside it. Selections end in PlanSelection,
 * which makes the picked record the new master and asks MasterDetailRefreshPlanner which details
 * to refresh.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
namespace TorvoTia.LegacyApi.Contracts;

public static class AreaSetEditor
{
    /// <summary>
    /// Scope checks run first, and the set itself is checked only when the scope passes, so a
    /// publication problem is reported even when the set is also broken.
    /// </summary>
    public static AreaSetDiagnostic Validate(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model, AreaSetKey? key, AreaSet? set)
    {
        return ValidateScope(forms, publication, model, key, out _) ?? ValidateSet(key, set);
    }

    /// <summary>
    /// Selects from an explicit polygon by its record id. Unlike SelectAtPoint, it does not require
    /// selectionRevision to exceed the master's revision.
    /// </summary>
    public static AreaSelectionPlan Select(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model, AreaSet? set, MasterDetailSelection? master, AreaPolygonSelection? polygon, long selectionRevision)
    {
        // A record id of 0 is never accepted as an area identity, here or in any edit below. A
        // null polygon reports a null id.
        if (polygon is null || polygon.RecordId == 0) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.InvalidAreaIdentity, polygon?.RecordId));
        // The set is validated against the key carried by the polygon, so a polygon taken from
        // another set fails with SetKeyMismatch.
        var validation = Validate(forms, publication, model, polygon.Set, set);
        if (validation is not null) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), validation);
        var selectedSet = set!; var scope = selectedSet.Key.Scope;
        // The polygon must come from the same background as the set. Null on both sides passes,
        // because IsValidBackgroundId accepts null.
        if (selectedSet.BackgroundId != polygon.BackgroundId || !IsValidBackgroundId(selectedSet.BackgroundId))
            return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.BackgroundMismatch, polygon.RecordId));
        if (!MatchesMaster(scope, master)) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.MasterSelectionMismatch, polygon.RecordId));
        if (!selectedSet.Areas.Any(area => area.RecordId == polygon.RecordId))
            return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.AreaNotFound, polygon.RecordId));
        return PlanSelection(forms, publication, model, scope, master, polygon.RecordId, selectionRevision);
    }

    public static AreaSelectionPlan SelectAtPoint(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model,
        AreaSet? displayedSet, MasterDetailSelection? master, AreaDisplayContext? captured, AreaVertex point, AreaViewport viewport, long selectionRevision)
    {
        // The capture must refer to this exact set instance and to the master revision current at
        // display time. Any later master change, or a null master, counts as a stale display.
        if (displayedSet is null || captured is null || !ReferenceEquals(displayedSet, captured.DisplayedSet)
            || captured.SelectionRevision != master?.SelectionRevision)
            return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.StaleDisplay));
        var validation = Validate(forms, publication, model, displayedSet.Key, displayedSet);
        if (validation is not null) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), validation);
        var scope = displayedSet.Key.Scope;
        if (!IsValidBackgroundId(displayedSet.BackgroundId)) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.BackgroundMismatch));
        if (!MatchesMaster(scope, master)) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.MasterSelectionMismatch));
        // The new selection must advance the revision: a master at 5 accepts 6 but rejects 5.
        if (selectionRevision <= master!.SelectionRevision) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.InvalidSelectionRevision));
        if (captured.Order is not (AreaDisplayOrder.AmbiguousMicroStation or AreaDisplayOrder.FrontToBack or AreaDisplayOrder.BackToFront)) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.InvalidDisplayOrder));
        // Projecting the default vertex serves only as a check that the viewport can project at
        // all.
        if (!viewport.Project(default).HasValue) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.InvalidViewport));
        if (!point.IsFinite) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.InvalidViewportPoint));
        // Areas are visited in list order. For FrontToBack and AmbiguousMicroStation the first hit
        // is kept, while BackToFront overwrites on every hit so the last one wins. With areas 7
        // then 9 both under the point, FrontToBack picks 7, BackToFront picks 9, and
        // AmbiguousMicroStation rejects because hits is 2.
        int? selected = null; int hits = 0;
        foreach (var area in displayedSet.Areas)
        {
            var hit = AreaPolygonHitTest.Contains(area.Geometry.Vertices, point, viewport);
            // A null hit result means this area's geometry could not be tested, and that aborts
            // the whole pick rather than skipping the area.
            if (hit is null) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.InvalidGeometry, area.RecordId));
            if (hit.Value)
            {
                hits++;
                if (selected is null || captured.Order == AreaDisplayOrder.BackToFront) selected = area.RecordId;
            }
        }
        if (selected is null) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.AreaNotHit));
        if (hits > 1 && captured.Order == AreaDisplayOrder.AmbiguousMicroStation) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.AmbiguousAreaHit));
        return PlanSelection(forms, publication, model, scope, master, selected.Value, selectionRevision);
    }

    /// <summary>Switches the displayed set only after target-scope publication validation and returns the selection associated with the new set.</summary>
    public static AreaSetSwitch SwitchSet(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication,
        PublishedModelRevision? model, ImmutableArray<AreaSet> sets, AreaSet? activeSet, AreaSetKey? targetKey, AreaPolygonSelection? selection)
    {
        // Only the target key's scope is checked against the publication. The active set is
        // compared to it by scope below and is not itself validated.
        var scopeValidation = ValidateScope(forms, publication, model, targetKey, out _);
        if (scopeValidation is not null) return new(null, null, scopeValidation);
        if (activeSet?.Key is not { } activeKey || string.IsNullOrWhiteSpace(activeKey.Id))
            return new(null, null, new AreaSetDiagnostic(AreaSetIssue.InvalidSetKey));
        var targetValue = targetKey!;
        if (activeKey.Scope != targetValue.Scope)
            return new(null, null, new AreaSetDiagnostic(AreaSetIssue.SetScopeMismatch));
        if (FindValidatedSet(sets, targetValue, out var targetIndex) is { } diagnostic)
            return new(null, null, diagnostic);
        var targetSet = sets[targetIndex];
        if (!IsValidBackgroundId(targetSet.BackgroundId)) return new(null, null, new AreaSetDiagnostic(AreaSetIssue.BackgroundMismatch));
        // A selection carries over only when its key equals both the active and the target key,
        // its background equals both backgrounds, and its record exists in both sets. Because the
        // two keys must then be equal, a switch to a different key clears the selection. Active
        // areas are guarded against default and null entries here because the active set did not
        // go through ValidateSet.
        var switchedSelection = selection is not null && selection.Set == activeKey && selection.Set == targetSet.Key && selection.BackgroundId == activeSet!.BackgroundId && selection.BackgroundId == targetSet.BackgroundId
            && !activeSet!.Areas.IsDefault && activeSet.Areas.Any(area => area?.RecordId == selection.RecordId) && targetSet.Areas.Any(area => area.RecordId == selection.RecordId)
            ? selection : null;
        return new(targetSet, switchedSelection, null);
    }

    /// <summary>Applies a filter result after revalidation; an empty list is a valid empty set.</summary>
    public static AreaSetFilterApplication ApplyFilter(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model,
        AreaSet? activeSet, MasterDetailSelection? master, AreaSetFilterResult? filter, AreaPolygonSelection? selection)
    {
        if (filter is null) return new(null, null, new AreaSetDiagnostic(AreaSetIssue.FilterResultMissing));
        if (activeSet?.Key is not { } activeKey || activeKey.Scope is not { } scope) return new(null, null, new AreaSetDiagnostic(AreaSetIssue.InvalidSetKey));
        if (!MatchesMaster(scope, master)) return new(null, null, new AreaSetDiagnostic(AreaSetIssue.MasterSelectionMismatch));
        // The filter result must have been computed for this set, this background and this master
        // revision; otherwise it is stale.
        if (filter.Set != activeKey || filter.BackgroundId != activeSet.BackgroundId || filter.SelectionRevision != master!.SelectionRevision)
            return new(null, null, new AreaSetDiagnostic(AreaSetIssue.StaleFilterResult));
        // Staleness is checked before the set is validated, so a stale filter is reported ahead of
        // any problem in the set.
        var validation = Validate(forms, publication, model, activeKey, activeSet);
        if (validation is not null) return new(null, null, validation);
        if (!IsValidBackgroundId(activeSet!.BackgroundId)) return new(null, null, new AreaSetDiagnostic(AreaSetIssue.BackgroundMismatch));
        var filtered = activeSet!;
        // A null id list leaves the set unfiltered. A non-null but empty list yields a set with no
        // areas.
        if (filter.VisibleRecordIds is { } visibleRecords)
        {
            if (visibleRecords.IsDefault) return new(null, null, new AreaSetDiagnostic(AreaSetIssue.VisibleRecordIdsMissing));
            var visible = visibleRecords.ToHashSet();
            if (visible.Contains(0)) return new(null, null, new AreaSetDiagnostic(AreaSetIssue.InvalidAreaIdentity, 0));
            // Filtering keeps the set's own order, and ids that match no area are ignored.
            filtered = filtered with { Areas = activeSet.Areas.Where(area => visible.Contains(area.RecordId)).ToImmutableArray() };
        }
        // The selection survives only when its record is still visible after filtering.
        var retained = selection is not null && selection.Set == activeKey && selection.BackgroundId == filtered.BackgroundId
            && filtered.Areas.Any(area => area.RecordId == selection.RecordId) ? selection : null;
        return new(filtered, retained, null);
    }
    public static AreaSetEdit AddShape(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model, ImmutableArray<AreaSet> sets, AreaSetKey? key, AreaDetailRow? detail, AreaGeometry geometry)
    {
        // The out value is the name of the detail field that links to the master. Only this method
        // uses it.
        var validation = ValidateScope(forms, publication, model, key, out var link);
        if (validation is not null) return new(sets, validation);
        var validationResult = FindValidatedSet(sets, key!, out var index);
        if (validationResult is not null) return new(sets, validationResult);
        // Only a plain row qualifies: it needs an id and values, a nonzero id, and no group count
        // or aggregates.
        if (detail?.Row is not { Id: { } recordId, Values: { } row } || detail.Row.GroupCount is not null || detail.Row.Aggregates is not null || recordId == 0)
            return new(sets, new AreaSetDiagnostic(AreaSetIssue.InvalidAreaIdentity, detail?.Row?.Id));
        var set = sets[index];
        if (detail.Scope != set.Key.Scope) return new(sets, new AreaSetDiagnostic(AreaSetIssue.DetailScopeMismatch, recordId));
        // If the row carries the link field, its integer value must equal the scope master's
        // record id. A row without that field is accepted.
        if (row.TryGetValue(link!, out var owner) && owner.GetInteger() != set.Key.Scope.Master.RecordId)
            return new(sets, new AreaSetDiagnostic(AreaSetIssue.DetailMasterMismatch, recordId));
        if (set.Areas.Any(area => area.RecordId == recordId)) return new(sets, new AreaSetDiagnostic(AreaSetIssue.DuplicateAreaIdentity, recordId));
        if (!IsGeometry(geometry)) return new(sets, new AreaSetDiagnostic(AreaSetIssue.InvalidGeometry, recordId));
        // New shapes are appended, so they come last in the list order that SelectAtPoint walks.
        var updated = set with { Areas = set.Areas.Add(new AreaShape(recordId, geometry)) };
        // SetItem builds a new array, and the caller's sets remain as they were.
        return new(sets.SetItem(index, updated), null);
    }

    public static AreaSetEdit RemoveShape(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model, ImmutableArray<AreaSet> sets, AreaSetKey? key, int recordId)
    {
        var validation = ValidateScope(forms, publication, model, key, out _);
        if (validation is not null) return new(sets, validation);
        var diagnostic = FindValidatedSet(sets, key!, out var index);
        if (diagnostic is not null) return new(sets, diagnostic);
        if (recordId == 0) return new(sets, new AreaSetDiagnostic(AreaSetIssue.InvalidAreaIdentity, recordId));
        var set = sets[index];
        // FindValidatedSet already ensured ids are unique, so removing the first match removes the
        // only one.
        for (var i = 0; i < set.Areas.Length; i++)
            if (set.Areas[i].RecordId == recordId) return new(sets.SetItem(index, set with { Areas = set.Areas.RemoveAt(i) }), null);
        return new(sets, new AreaSetDiagnostic(AreaSetIssue.AreaNotFound, recordId));
    }

    public static AreaSetEdit MoveShape(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model, ImmutableArray<AreaSet> sets, AreaSetKey? key, int recordId, int targetIndex)
    {
        var validation = ValidateScope(forms, publication, model, key, out _);
        if (validation is not null) return new(sets, validation);
        var diagnostic = FindValidatedSet(sets, key!, out var index);
        if (diagnostic is not null) return new(sets, diagnostic);
        if (recordId == 0) return new(sets, new AreaSetDiagnostic(AreaSetIssue.InvalidAreaIdentity, recordId));
        var set = sets[index];
        // The uint cast also rejects negative indexes, because -1 becomes a value far above any
        // length.
        if ((uint)targetIndex >= set.Areas.Length) return new(sets, new AreaSetDiagnostic(AreaSetIssue.InvalidAreaPosition, recordId));
        for (var i = 0; i < set.Areas.Length; i++) if (set.Areas[i].RecordId == recordId)
            {
                // Moving a shape onto its own position returns the input unchanged with no
                // diagnostic.
                if (i == targetIndex) return new(sets, null);
                // The target index applies after removal. With [A,B,C], moving A to 2 gives [B,C]
                // and then [B,C,A], while moving C to 0 gives [A,B] and then [C,A,B].
                var shape = set.Areas[i]; var updated = set with { Areas = set.Areas.RemoveAt(i).Insert(targetIndex, shape) };
                return new(sets.SetItem(index, updated), null);
            }
        return new(sets, new AreaSetDiagnostic(AreaSetIssue.AreaNotFound, recordId));
    }

    public static AreaSetEdit ReplaceGeometry(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model, ImmutableArray<AreaSet> sets, AreaSetKey? key, int recordId, AreaGeometry? geometry)
    {
        var validation = ValidateScope(forms, publication, model, key, out _);
        if (validation is not null) return new(sets, validation);
        var diagnostic = FindValidatedSet(sets, key!, out var index);
        if (diagnostic is not null) return new(sets, diagnostic);
        if (recordId == 0) return new(sets, new AreaSetDiagnostic(AreaSetIssue.InvalidAreaIdentity, recordId));
        // Geometry is checked before the lookup, so invalid geometry is reported even for a record
        // that is not in the set.
        if (!IsGeometry(geometry)) return new(sets, new AreaSetDiagnostic(AreaSetIssue.InvalidGeometry, recordId));
        var set = sets[index];
        for (var i = 0; i < set.Areas.Length; i++) if (set.Areas[i].RecordId == recordId)
            {
                var updated = set with { Areas = set.Areas.SetItem(i, set.Areas[i] with { Geometry = geometry! }) };
                return new(sets.SetItem(index, updated), null);
            }
        return new(sets, new AreaSetDiagnostic(AreaSetIssue.AreaNotFound, recordId));
    }

    private static AreaSelectionPlan PlanSelection(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model,
        AreaSetScope scope, MasterDetailSelection? master, int recordId, long selectionRevision)
    {
        // Callers have already passed MatchesMaster, so master is non-null. Three parent keys plus
        // the push make four, the most allowed; four existing keys would make five, so they are
        // rejected here.
        if (master!.ParentKeys.Length >= 4) return new(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.SelectionPlanRejected, recordId, new MasterDetailDiagnostic(MasterDetailIssue.DepthExceeded, scope.Detail)));
        // The picked area becomes the new master, keyed by the detail slot, the detail class and
        // the record id. The old master is pushed onto the parent chain, and the new revision is
        // stamped on the result.
        var upstream = master with { SelectionRevision = selectionRevision, Master = new MasterDetailKey(scope.Detail, scope.DetailClassId, recordId), ParentKeys = master.ParentKeys.Add(master.Master) };
        var plan = MasterDetailRefreshPlanner.Plan(forms, publication, model, upstream);
        // Planner failures are wrapped together with the area id. On success the caller receives
        // the new upstream selection and the details to refresh.
        return plan.Diagnostic is { } diagnostic
            ? new AreaSelectionPlan(null, System.Array.Empty<DetailRefreshDescriptor>(), new AreaSetDiagnostic(AreaSetIssue.SelectionPlanRejected, recordId, diagnostic))
            : new AreaSelectionPlan(upstream, plan.Details, null);
    }

    private static AreaSetDiagnostic? FindValidatedSet(ImmutableArray<AreaSet> sets, AreaSetKey key, out int setIndex)
    {
        setIndex = -1;
        if (sets.IsDefault) return new AreaSetDiagnostic(AreaSetIssue.SetsMissing);
        // Keys compare with ==, and null entries never match. A second match stops the scan with
        // AmbiguousSet, which leaves setIndex at the first match.
        for (var i = 0; i < sets.Length; i++) if (sets[i]?.Key == key)
            {
                if (setIndex >= 0) return new AreaSetDiagnostic(AreaSetIssue.AmbiguousSet);
                setIndex = i;
            }
        return setIndex >= 0 ? ValidateSet(key, sets[setIndex]) : new AreaSetDiagnostic(AreaSetIssue.SetNotFound);
    }

    private static AreaSetDiagnostic? ValidateScope(PublishedFormCatalog? forms, PublishedMasterDetailBindings? publication, PublishedModelRevision? model, AreaSetKey? key, out string? linkField)
    {
        linkField = null;
        if (forms is null || publication is null || publication.Bindings is not { } bindings || model is null) return new AreaSetDiagnostic(AreaSetIssue.PublicationMissing);
        // Every string part of the key must be non-blank, and the master key and detail slot must
        // pass the planner's checks. The master may not be bound to the detail slot itself, and
        // the class and link attribute ids must be nonzero.
        if (key?.Scope is not { } scope || string.IsNullOrWhiteSpace(key.Id) || string.IsNullOrWhiteSpace(scope.Scope) || string.IsNullOrWhiteSpace(scope.ModelRevision) || string.IsNullOrWhiteSpace(scope.FormId)
            || string.IsNullOrWhiteSpace(scope.FormRevision) || !MasterDetailRefreshPlanner.IsKey(scope.Master) || !MasterDetailRefreshPlanner.IsSlot(scope.Detail)
            || scope.Master.Binding == scope.Detail || scope.DetailClassId == 0 || scope.LinkAttributeId == 0) return new AreaSetDiagnostic(AreaSetIssue.InvalidSetKey);
        // The key's scope, form and revisions must agree with the publication, and its model
        // revision must also match both the form catalog and the model.
        if (scope.Scope != publication.Scope || scope.ModelRevision != publication.ModelRevision || scope.ModelRevision != forms.ModelRevision || scope.ModelRevision != model.ModelRevision
            || scope.FormId != publication.FormId || scope.FormRevision != publication.FormRevision) return new AreaSetDiagnostic(AreaSetIssue.PublicationMismatch);
        if (forms.ReadForm(scope.FormId, scope.FormRevision)?.Components is not { } components) return new AreaSetDiagnostic(AreaSetIssue.FormNotPublished);
        // The model is indexed with a throwaway issue list, and only a null index counts as
        // failure.
        if (PublishedModelCompatibilityAnalyzer.IndexModel(model, PublishedModelEvidenceSource.CurrentModel, new List<PublishedModelCompatibilityIssue>()) is not { } index) return new AreaSetDiagnostic(AreaSetIssue.InvalidModel);
        PublishedMasterDetailBinding? binding = null;
        // Bindings are matched by the detail's component id alone. Exactly one must exist, and it
        // must then agree with the key on master, detail and link attribute.
        foreach (var candidate in bindings) if (candidate?.Detail?.ComponentId == scope.Detail.ComponentId)
            {
                if (binding is not null) return new AreaSetDiagnostic(AreaSetIssue.AmbiguousBinding);
                binding = candidate;
            }
        if (binding is null) return new AreaSetDiagnostic(AreaSetIssue.BindingNotPublished);
        if (binding.Master != scope.Master.Binding || binding.Detail != scope.Detail || binding.LinkAttributeId != scope.LinkAttributeId) return new AreaSetDiagnostic(AreaSetIssue.BindingMismatch);
        // Both slots must resolve to class bindings on the published form, and their class ids
        // must exist in the model index.
        var master = ClassSlot(components, binding.Master); var detail = ClassSlot(components, binding.Detail);
        if (master is null || detail is null || !index.Classes.TryGetValue(master.ClassId, out var masterClass)
            || !index.Classes.TryGetValue(detail.ClassId, out var detailClass)) return new AreaSetDiagnostic(AreaSetIssue.BindingNotPublished);
        if (masterClass.Id != scope.Master.ClassId || detailClass.Id != scope.DetailClassId) return new AreaSetDiagnostic(AreaSetIssue.BindingMismatch);
        var relation = MasterDetailRefreshPlanner.ValidateRelationship(index, binding, masterClass, detailClass);
        if (relation is not null) return new AreaSetDiagnostic(AreaSetIssue.BindingMismatch, null, relation);
        // The link field name is looked up by the detail class and the binding's link attribute,
        // after the relationship check has passed.
        linkField = index.Fields[new PublishedAttributeId(detailClass.Id, binding.LinkAttributeId)].Name;
        return null;
    }

    /// <summary>
    /// Finds the component by id, then its binding for the slot that has no attribute id. A missing
    /// component or binding yields null.
    /// </summary>
    private static PublishedFormBinding? ClassSlot(IReadOnlyList<PublishedFormComponent>? components, FormBindingSlot slot) =>
        components?.FirstOrDefault(component => component?.Id == slot.ComponentId)?.Bindings?.FirstOrDefault(binding => binding is not null && binding.AttributeId is null && binding.Slot == slot.Slot);

    /// <summary>
    /// An empty Areas array is valid, but a default one is not. Areas are checked in order, and the
    /// first failure is returned.
    /// </summary>
    private static AreaSetDiagnostic? ValidateSet(AreaSetKey? key, AreaSet? set)
    {
        if (set is null) return new AreaSetDiagnostic(AreaSetIssue.SetNotFound);
        if (set.Key != key) return new AreaSetDiagnostic(AreaSetIssue.SetKeyMismatch);
        if (set.Areas.IsDefault) return new AreaSetDiagnostic(AreaSetIssue.AreasMissing);
        var ids = new HashSet<int>();
        foreach (var area in set.Areas)
        {
            if (area is null || area.RecordId == 0) return new AreaSetDiagnostic(AreaSetIssue.InvalidAreaIdentity, area?.RecordId);
            if (!ids.Add(area.RecordId)) return new AreaSetDiagnostic(AreaSetIssue.DuplicateAreaIdentity, area.RecordId);
            if (!IsGeometry(area.Geometry)) return new AreaSetDiagnostic(AreaSetIssue.InvalidGeometry, area.RecordId);
        }
        return null;
    }
    /// <summary>
    /// Null means no background and is accepted; an empty or blank string is rejected.
    /// </summary>
    private static bool IsValidBackgroundId(string? backgroundId) => backgroundId is null || !string.IsNullOrWhiteSpace(backgroundId);

    /// <summary>
    /// NotNullWhen lets callers use master without a null check once this returns true. The master
    /// needs a positive revision and an initialized parent chain, and must match the scope's form,
    /// revisions and master key.
    /// </summary>
    private static bool MatchesMaster(AreaSetScope scope, [NotNullWhen(true)] MasterDetailSelection? master) =>
        master is { SelectionRevision: > 0 } && !master.ParentKeys.IsDefault && master.Scope == scope.Scope && master.ModelRevision == scope.ModelRevision && master.FormId == scope.FormId && master.FormRevision == scope.FormRevision && master.Master == scope.Master;
    /// <summary>
    /// Requires a non-blank color and finite vertices. No minimum vertex count is enforced, so an
    /// empty vertex list passes.
    /// </summary>
    private static bool IsGeometry(AreaGeometry? geometry) => geometry is not null && !string.IsNullOrWhiteSpace(geometry.Color) && !geometry.Vertices.IsDefault && geometry.Vertices.All(vertex => vertex.IsFinite);
}
