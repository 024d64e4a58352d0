/*
 * Holds one immutable interaction session over a resolved dashboard panel. It tracks cross-filters
 * received by each target element and a drill-down stack per element, both in immutable
 * dictionaries. Select, date-range, reset, drill-down, drill-up and drill-reset calls that make a
 * change return a new planner with a fresh SelectionRevision, and leave this instance untouched.
 * Plan, DrillUp and ResetDrillPath first compare the caller's scope with Scope and reject a stale
 * one; a rejection carries a diagnostic and no planner. Pivot, tooltip, export and drill planning
 * hand the panel, scope or this planner on to helper types.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Selection session bound to exact filter, model and resolved-panel fingerprints.</summary>
public sealed class DashboardInteractionPlanner
{
    private readonly DashboardCatalog catalog;
    /// <summary>
    /// Keyed by target element id. Plan keeps at most one filter per (source element, source slot)
    /// pair in each list, replacing or removing the earlier one, and drops the key once its list is
    /// empty.
    /// </summary>
    private readonly ImmutableDictionary<string, ImmutableArray<DashboardCrossFilter>> filters;
    /// <summary>
    /// Keyed by element id, with the top of each stack as the active level. MoveDrillPath removes a
    /// key whose stack empties, so a missing key means the element sits at its first published
    /// level.
    /// </summary>
    private readonly ImmutableDictionary<string, ImmutableStack<DrillFrame>> drillPaths;

    public ResolvedDashboardRevision Panel { get; }
    public DashboardInteractionScope Scope { get; }

    /// <summary>
    /// Starts a session with no cross-filters and no drill paths.
    /// </summary>
    internal DashboardInteractionPlanner(DashboardCatalog catalog, ResolvedDashboardRevision panel, string selectionId, string? draftRevision = null)
    {
        this.catalog = catalog;
        Panel = panel;
        filters = ImmutableDictionary<string, ImmutableArray<DashboardCrossFilter>>.Empty;
        drillPaths = ImmutableDictionary<string, ImmutableStack<DrillFrame>>.Empty;
        var initial = new DashboardInteractionScope(catalog.ModelContext, catalog.ModelRevision, panel.Id, panel.Revision, selectionId, null);
        // Folding draftRevision into the hashed object gives two drafts of the same panel and
        // selection id different revisions. Without a draft, only the initial scope is hashed.
        var selectionRevision = draftRevision is null ? Fingerprint(initial) : Fingerprint(new { Scope = initial, DraftRevision = draftRevision });
        Scope = initial with { SelectionRevision = selectionRevision };
    }

    /// <summary>
    /// Used by Plan and MoveDrillPath to carry the catalog and panel forward with new filter, drill
    /// and scope state.
    /// </summary>
    private DashboardInteractionPlanner(DashboardCatalog catalog, ResolvedDashboardRevision panel, DashboardInteractionScope scope, ImmutableDictionary<string, ImmutableArray<DashboardCrossFilter>> filters, ImmutableDictionary<string, ImmutableStack<DrillFrame>> drillPaths)
    {
        this.catalog = catalog;
        this.filters = filters;
        this.drillPaths = drillPaths;
        Panel = panel;
        Scope = scope;
    }

    /// <summary>Whether saved-filter pointers are compatible for one resolved graph edge.</summary>
    internal static bool CanMapEdge(PublishedModelCompatibilityAnalyzer.ModelIndex model, ResolvedDashboardBinding source, ResolvedDashboardBinding target)
    {
        var sourceField = source.Field;
        var targetField = target.Field;
        if (!HaveMatchingFieldShape(sourceField, targetField)) return false;
        if (sourceField.Type != LegacyFieldType.Reference) return true;
        var sourceAttribute = source.Attribute!.Value;
        var targetAttribute = target.Attribute!.Value;
        var sourceTarget = SavedFilter.ReadReferenceTarget(model.Classes[sourceAttribute.ClassId], sourceAttribute, sourceField);
        // An unreadable source target rejects the edge outright, even if the target side would
        // also be unreadable.
        if (sourceTarget is not { })
            return false;
        var expected = sourceTarget.Value;
        var actual = SavedFilter.ReadReferenceTarget(model.Classes[targetAttribute.ClassId], targetAttribute, targetField);
        return actual == expected;
    }

    private static bool HaveMatchingFieldShape(ClassField source, ClassField target)
    {
        // Only type and nullability are compared, not attribute identity. Cross-filters can
        // therefore move between different attributes of the same shape.
        return source.Type == target.Type && source.Nullable == target.Nullable;
    }

    public DashboardResultAssembly AssembleResult(string dataSnapshotRevision, ImmutableArray<DashboardElementObservation> observations)
        => DashboardResultAssembler.Assemble(Panel, new DashboardResultScope(Scope, dataSnapshotRevision ?? string.Empty), observations);

    public DashboardPivotRead ReadPivot(DashboardResultScope expected, DashboardResult result, DashboardPivotLayout layout)
        => DashboardPivotReader.Read(this, expected, result, layout);

    public DashboardTooltipRead ReadTooltip(DashboardResultScope expected, DashboardResult displayed, DashboardTooltipPoint point, DashboardTooltipLayout layout)
        => DashboardTooltipReader.Read(this, expected, displayed, point, layout);

    public DashboardPivotXlsxResult ExportPivotXlsx(DashboardResultScope expected, DashboardResult result, DashboardPivotLayout layout)
        => DashboardPivotXlsxExport.Write(ReadPivot(expected, result, layout));

    public DashboardElementXlsxResult ExportElementXlsx(DashboardResultScope expected, DashboardResult result, string elementId)
        => DashboardElementXlsxExport.Write(this, expected, result, elementId, null, null);

    public DashboardElementXlsxResult ExportElementXlsx(
        DashboardResultScope expected,
        DashboardResult result,
        string elementId,
        DashboardElementXlsxChart? chart,
        int maxDataRowsPerSheet = XlsxExport.MaxDataRows)
        => DashboardElementXlsxExport.Write(this, expected, result, elementId, chart, maxDataRowsPerSheet);

    public DashboardDrillDownPlanning PlanDrillDown(DashboardResultScope current, DashboardDrillDownSelection selection)
        => DashboardDrillDownPlanner.Plan(Panel, Scope, current, selection);

    public DashboardDrillPath? ReadDrillPath(string elementId)
    {
        var element = Panel.Elements.FirstOrDefault(candidate => candidate.Id == elementId);
        // Returns null both for an unknown element id and for an element without published drill
        // levels.
        return element is null || element.DrillDownLevels.IsEmpty ? null : DescribePath(element, Frames(elementId));
    }

    /// <summary>Drilling yields a new planner; it never mutates selection in place.</summary>
    public DashboardDrillNavigation DrillDown(DashboardResultScope current, DashboardDrillDownSelection selection)
    {
        // PlanDrillDown validates the request against the panel and the current result scope. Its
        // diagnostic is passed through unchanged when no plan comes back.
        var planned = PlanDrillDown(current, selection);
        if (planned.Plan is not { } plan)
            return new DashboardDrillNavigation(null, null, planned.Diagnostic);
        var element = Panel.Elements.First(candidate => candidate.Id == plan.Point.ElementId);
        var frames = Frames(element.Id);
        var active = ActiveFrame(element, frames);
        // The plan must start from the level that is active now. A plan made before another drill
        // step is rejected as stale.
        if (plan.Point.LevelId != active.Level.Id)
            return RejectNavigation(DashboardDrillDownIssue.StaleLevel, "/point/levelId", plan.Point.LevelId);
        // The planned keys must extend the active path. For example, active keys [A] accept
        // planned keys [A, B] but reject [C, B]. Planned keys shorter than the active path fail
        // because SequenceEqual sees fewer items.
        if (!plan.Keys.Take(active.Keys.Length).SequenceEqual(active.Keys))
            return RejectNavigation(DashboardDrillDownIssue.DrillPathMismatch, "/point", element.Id);
        // The previous Scope is part of the hashed object, so repeating the same drill from a
        // different state yields a different revision.
        var next = Scope with
        {
            SelectionRevision = Fingerprint(new
            {
                Scope,
                Action = nameof(DrillDown),
                ElementId = element.Id,
                plan.Scope.DataSnapshotRevision,
                Keys = plan.Keys.Select(key => key.Value)
            })
        };
        return MoveDrillPath(element, frames.Push(new DrillFrame(plan.NextLevel, plan.Keys)), next);
    }

    /// <summary>Returns to the parent level without changing cross-filter state.</summary>
    public DashboardDrillNavigation DrillUp(DashboardInteractionScope expected, string elementId)
        => ReturnAlongDrillPath(expected, elementId, reset: false);

    public DashboardDrillNavigation ResetDrillPath(DashboardInteractionScope expected, string elementId)
        => ReturnAlongDrillPath(expected, elementId, reset: true);

    /// <summary>
    /// Shared by DrillUp and ResetDrillPath. Cross-filter state is carried over unchanged in both
    /// cases.
    /// </summary>
    private DashboardDrillNavigation ReturnAlongDrillPath(DashboardInteractionScope expected, string elementId, bool reset)
    {
        if (expected != Scope)
            return RejectNavigation(DashboardDrillDownIssue.StaleSelection, "/scope");
        var element = Panel.Elements.FirstOrDefault(candidate => candidate.Id == elementId);
        if (element is null)
            return RejectNavigation(DashboardDrillDownIssue.UnknownElement, "/elementId", elementId);
        if (element.DrillDownLevels.IsEmpty)
            return RejectNavigation(DashboardDrillDownIssue.HierarchyNotPublished, "/elementId", elementId);
        var current = Frames(elementId);
        // Already at the first level: this same planner and its unchanged scope are returned with
        // no diagnostic.
        if (current.IsEmpty)
            return new DashboardDrillNavigation(this, DescribePath(element, current), null);
        var next = Scope with
        {
            SelectionRevision = Fingerprint(new { Scope, Action = reset ? nameof(ResetDrillPath) : nameof(DrillUp), ElementId = elementId })
        };
        // Pop moves back one level, while Clear returns straight to the first level. Either way,
        // an empty result removes the element's entry.
        return MoveDrillPath(element, reset ? current.Clear() : current.Pop(), next);
    }

    private ImmutableStack<DrillFrame> Frames(string elementId)
    {
        return drillPaths.TryGetValue(elementId, out var frames) ? frames : ImmutableStack<DrillFrame>.Empty;
    }

    private static DrillFrame ActiveFrame(ResolvedDashboardElement element, ImmutableStack<DrillFrame> frames)
    {
        // An empty stack stands for the first published level with no keys. This indexes
        // DrillDownLevels[0], so the element needs at least one level.
        return frames.IsEmpty ? new DrillFrame(element.DrillDownLevels[0], []) : frames.Peek();
    }

    private DashboardDrillPath DescribePath(ResolvedDashboardElement element, ImmutableStack<DrillFrame> frames)
    {
        var frame = ActiveFrame(element, frames);
        // The description also lists the cross-filters this element currently receives, or an
        // empty list when none do.
        return new DashboardDrillPath(
            Scope,
            element.Id,
            frame.Level,
            frame.Keys,
            element.Filter,
            filters.TryGetValue(element.Id, out var received) ? received : []);
    }

    private DashboardDrillNavigation MoveDrillPath(ResolvedDashboardElement element, ImmutableStack<DrillFrame> frames, DashboardInteractionScope next)
    {
        // Removing rather than storing an empty stack keeps Frames' fallback the only
        // representation of the first level.
        var drills = frames.IsEmpty ? drillPaths.Remove(element.Id) : drillPaths.SetItem(element.Id, frames);
        var planner = new DashboardInteractionPlanner(catalog, Panel, next, filters, drills);
        return new DashboardDrillNavigation(planner, planner.DescribePath(element, frames), null);
    }

    private static DashboardDrillNavigation RejectNavigation(DashboardDrillDownIssue issue, string pointer, string? subject = null)
    {
        return new DashboardDrillNavigation(null, null, new DashboardDrillDownDiagnostic(issue, pointer, subject));
    }

    public DashboardInteractionPlan Select(DashboardInteractionScope expected, string sourceId, string sourceSlot, DashboardInteractionSelection selection)
        => Plan(expected, sourceId, sourceSlot, FilterAction.Select, selection: selection);

    public DashboardInteractionPlan SelectDateRange(DashboardInteractionScope expected, string sourceId, string sourceSlot, DashboardDateRange range)
        => Plan(expected, sourceId, sourceSlot, FilterAction.DateRange, range: range);

    public DashboardInteractionPlan Reset(DashboardInteractionScope expected, string sourceId, string sourceSlot)
        => Plan(expected, sourceId, sourceSlot, FilterAction.Reset);

    /// <summary>
    /// Validates the scope, source element and slot, then builds one source condition (or none for
    /// Reset). It translates that condition onto every interaction edge leaving this source and
    /// slot. All edges are applied to a builder copy, so any rejection part-way discards every
    /// change.
    /// </summary>
    private DashboardInteractionPlan Plan(DashboardInteractionScope expected, string sourceId, string sourceSlot, FilterAction action,
        DashboardInteractionSelection? selection = null, DashboardDateRange? range = null)
    {
        if (expected != Scope)
            return Reject(DashboardInteractionIssue.StaleSelection, "/scope");

        var source = Panel.Elements.FirstOrDefault(element => element.Id == sourceId);
        if (source is null)
            return Reject(DashboardInteractionIssue.UnknownSource, "/sourceElementId");
        var sourceBinding = source.Bindings.FirstOrDefault(binding => binding.Slot == sourceSlot);
        // Select, and Reset on a slot without date-range support, need the source schema to
        // declare a "select" interaction. DateRange skips this check and is gated by the slot test
        // below. For example, Reset on a date-range slot of a non-selectable element passes.
        if (action != FilterAction.DateRange && !source.Schema.Interactions.Contains("select") && (action != FilterAction.Reset || sourceBinding?.SupportsDateRange != true))
            return Reject(DashboardInteractionIssue.UnknownSource, "/sourceElementId");
        // The slot must resolve to a binding with both an attribute and a field. DateRange also
        // needs the binding to support date ranges.
        if (sourceBinding?.Attribute is not { } sourceAttribute || sourceBinding.Field is not { } sourceField ||
            (action == FilterAction.DateRange && !sourceBinding.SupportsDateRange))
            return Reject(DashboardInteractionIssue.InvalidSourceSlot, "/sourceSlot");

        QueryCondition? sourceCondition = null;
        int? referenceTarget = null;
        if (action != FilterAction.Reset)
        {
            QueryCondition captured;
            if (action == FilterAction.DateRange)
            {
                if (range is null)
                    return Reject(DashboardInteractionIssue.InvalidDateRange, "/range");
                if (range.Start is not { } start || !NativeReadPayload.IsInvariantTemporal(sourceField.Type, start))
                    return Reject(DashboardInteractionIssue.InvalidDateRange, "/range/start");
                // Start and end must each be invariant temporal strings for the field type, and
                // start must not sort after end ordinally. Equal values are allowed as a
                // single-point range.
                if (range.End is not { } end || !NativeReadPayload.IsInvariantTemporal(sourceField.Type, end) || string.CompareOrdinal(start, end) > 0)
                    return Reject(DashboardInteractionIssue.InvalidDateRange, "/range/end");
                var attributeName = sourceAttribute.AttributeId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The range becomes an inclusive "and" of gte and lte terms on the attribute id
                // written as an invariant-culture string.
                captured = new QueryCondition("and", null, null)
                {
                    Terms = new[]
                    {
                        new QueryCondition("gte", attributeName, start),
                        new QueryCondition("lte", attributeName, end)
                    }.AsReadOnly()
                };
            }
            else if (selection?.Condition is not { } selectedCondition)
                return Reject(DashboardInteractionIssue.InvalidSelectionCondition, "/selection/condition");
            else
            {
                // The client's field description must equal the binding's attribute, type and
                // nullability exactly.
                if (selection.Field != new DashboardSelectionField(sourceAttribute, sourceField.Type, sourceField.Nullable))
                    return Reject(DashboardInteractionIssue.FieldMetadataMismatch, "/selection/field");
                captured = selectedCondition;
            }

            var captureResult = catalog.CaptureFilter(sourceAttribute.ClassId, captured);
            var capturedFilter = captureResult.Filter;
            // Capture must succeed, and every validated expression must refer to the source
            // attribute only. A condition reaching into other attributes is rejected with the
            // validation attached.
            if (capturedFilter is null || captureResult.Validation.Expressions.Any(expression => expression.Attribute != sourceAttribute))
                return Reject(DashboardInteractionIssue.InvalidSelectionCondition, "/selection/condition", null, captureResult.Validation);
            sourceCondition = capturedFilter.OriginalCondition;
            // Recorded so each translated target filter can be required to reference the same
            // class.
            referenceTarget = GetReferenceTarget(captureResult.Validation);
        }

        var builder = filters.ToBuilder();
        var updates = ImmutableArray.CreateBuilder<DashboardElementFilterUpdate>();
        foreach (var edge in Panel.InteractionEdges)
        {
            var declaration = edge.Declaration;
            // Only edges declared from this exact source element and slot take part.
            if (declaration.SourceElementId != sourceId || declaration.SourceSlot != sourceSlot)
                continue;

            var targetId = edge.Target.Id;
            var filtersForTarget = builder.TryGetValue(targetId, out var received) ? received : [];
            var existing = filtersForTarget.FirstOrDefault(filter => filter.SourceElementId == sourceId && filter.SourceSlot == sourceSlot);
            ImmutableArray<DashboardCrossFilter> updated;
            if (sourceCondition is null)
            {
                // A reset on a target that holds no filter from this source produces no update for
                // that target.
                if (existing is null)
                    continue;
                updated = filtersForTarget.Remove(existing);
            }
            else
            {
                var targetField = edge.TargetBinding.Field;
                // One mismatched target rejects the whole plan and names that target.
                if (!HaveMatchingFieldShape(sourceField, targetField))
                    return Reject(DashboardInteractionIssue.FieldMetadataMismatch, "/selection/field", targetId);

                var targetAttribute = edge.TargetBinding.Attribute!.Value;
                // The stored original condition is re-pointed at the target attribute id before
                // being captured against the target's class.
                var translated = RewriteAttribute(sourceCondition, targetAttribute.AttributeId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var translatedResult = catalog.CaptureFilter(targetAttribute.ClassId, translated);
                var translatedFilter = translatedResult.Filter;
                // The target's refEq class must equal the source's. Both being null, as with no
                // refEq term, counts as equal.
                if (translatedFilter is null || GetReferenceTarget(translatedResult.Validation) != referenceTarget)
                    return Reject(DashboardInteractionIssue.FieldMetadataMismatch, "/selection/condition", targetId, translatedResult.Validation);
                var filter = new DashboardCrossFilter(sourceId, sourceSlot, translatedFilter.OriginalCondition);
                updated = existing is null ? filtersForTarget.Add(filter) : filtersForTarget.Replace(existing, filter);
            }

            if (updated.IsEmpty)
                builder.Remove(targetId);
            else
                builder[targetId] = updated;
            // Each update pairs the target's own published filter with its complete new
            // cross-filter list.
            updates.Add(new DashboardElementFilterUpdate(targetId, edge.Target.Filter, updated));
        }

        // With no updates, the same planner and unchanged scope come back, with an empty update
        // list and no diagnostic.
        if (updates.Count == 0)
            return new DashboardInteractionPlan(this, [], null);

        var selectionScope = Scope with
        {
            SelectionRevision = Fingerprint(new { Scope, sourceId, sourceSlot, condition = sourceCondition })
        };
        return new DashboardInteractionPlan(new DashboardInteractionPlanner(catalog, Panel, selectionScope, builder.ToImmutable(), drillPaths), updates.ToImmutable(), null);
    }

    /// <summary>Points every leaf term of the condition at the given attribute.</summary>
    private static QueryCondition RewriteAttribute(QueryCondition condition, string attribute)
    {
        // Only leaves get the new attribute. A composite node keeps its own Attribute value and
        // has just its Terms rewritten recursively.
        return condition.Terms is null
            ? condition with { Attribute = attribute }
            : condition with { Terms = condition.Terms.Select(term => RewriteAttribute(term, attribute)).ToArray() };
    }

    private static int? GetReferenceTarget(SavedFilterValidation validation)
    {
        // Only the first refEq expression counts. A validation without one yields null.
        var reference = validation.Expressions.FirstOrDefault(expression => expression.Operator == "refEq");
        return reference?.CurrentField?.ReferenceTargetClassId;
    }

    private static string Fingerprint<T>(T value)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    private static DashboardInteractionPlan Reject(DashboardInteractionIssue issue, string pointer, string? target = null, SavedFilterValidation? validation = null)
        => new(null, ImmutableArray<DashboardElementFilterUpdate>.Empty, new DashboardInteractionDiagnostic(issue, pointer, target, validation));

    private enum FilterAction { Select, DateRange, Reset }
    /// <summary>One active level with the keys that lead to it.</summary>
    private sealed record DrillFrame(ResolvedDashboardDrillDownLevel Level, ImmutableArray<DashboardDrillDownKey> Keys);
}
