/*
 * Keeps an immutable dashboard draft as two views that change together: a resolved revision used
 * for checks and planning, and the authored JSON (the panel document plus one document per element
 * id) used for export. Every public edit first compares the caller's revision token, then has the
 * catalog validate and resolve the change, and then builds a new draft in which both views are
 * updated. Rejected or unchanged edits return a result that carries no new draft. JSON writers
 * rebuild only the members an edit touches and copy every other authored member unchanged. Export
 * then joins the panel document with the element documents, in the resolved element order.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// An immutable, nonsecret dashboard revision for sole-author edits.
/// A failed edit leaves the receiver valid; a successful edit returns a new draft.
/// Exports write only the complete revision and its context; they never publish,
/// request access, or alter execution results.
/// </summary>
public sealed class DashboardDraft
{
    /// <summary>
    /// Catalog snapshot that resolves every edit. Each derived draft receives the same instance,
    /// which is what OriginatesFrom tests by reference.
    /// </summary>
    private readonly DashboardCatalog catalog;
    /// <summary>
    /// Authored panel document. Its "elements" array is read only in the public constructor, and
    /// Export replaces it. Its "interactionEdges" array is rewritten whenever edges are removed or
    /// edited, so that array stays current.
    /// </summary>
    private readonly JsonElement sourcePanel;
    /// <summary>
    /// Authored JSON for each element, keyed by id with ordinal comparison. Every edit that adds,
    /// removes or changes an element also adds, removes or replaces its entry here, so Export finds
    /// a document for each element in Panel.Elements.
    /// </summary>
    private readonly ImmutableDictionary<string, JsonElement> sourceElements;

    /// <summary>
    /// Indexes the authored "elements" array by each element's "id" string. ToImmutableDictionary
    /// throws on a repeated id, and GetProperty throws if an element has no "id" member.
    /// </summary>
    internal DashboardDraft(
        DashboardCatalog catalog,
        ResolvedDashboardRevision panel,
        JsonElement sourcePanel)
        : this(
            catalog,
            panel,
            sourcePanel,
            sourcePanel.GetProperty("elements").EnumerateArray()
                .ToImmutableDictionary(
                    element => element.GetProperty("id").GetString()!,
                    StringComparer.Ordinal))
    {
    }

    /// <summary>Draft lineage, regenerated after every accepted edit.</summary>
    public string DraftRevision { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Shared by all edits. Each call creates a new instance, and the property initializer gives it
    /// a new DraftRevision, so an accepted edit makes the token held by older callers stale.
    /// </summary>
    private DashboardDraft(
        DashboardCatalog catalog,
        ResolvedDashboardRevision panel,
        JsonElement sourcePanel,
        ImmutableDictionary<string, JsonElement> sourceElements)
    {
        this.catalog = catalog;
        this.sourcePanel = sourcePanel;
        this.sourceElements = sourceElements;
        Panel = panel;
    }

    /// <summary>The selected published endpoint's complete immutable snapshot.</summary>
    public ResolvedDashboardRevision Panel { get; }

    /// <summary>
    /// Reference identity, not value equality: a draft matches only the exact catalog snapshot that
    /// created it.
    /// </summary>
    internal bool OriginatesFrom(DashboardCatalog snapshot) =>
        ReferenceEquals(catalog, snapshot);

    /// <summary>Inserts an entire element from its bounded single-element document.</summary>
    public DashboardDraftEditResult InsertElement(
        string expectedDraftRevision, int targetIndex, string elementJson)
    {
        // Optimistic concurrency check: a caller holding an older token is rejected before any
        // validation runs.
        if (expectedDraftRevision != DraftRevision)
            return new(this, DashboardDraftEditIssue.RevisionMismatch);
        // Length itself is allowed, so an element can be appended after the last one. For example,
        // with three elements the indexes 0 through 3 are accepted.
        if (targetIndex < 0 || targetIndex > Panel.Elements.Length)
            return new(this, DashboardDraftEditIssue.TargetIndexOutOfRange);

        // The catalog parses and validates the element document. On success it returns the whole
        // new panel and the element's JSON snapshot.
        var diagnostic = catalog.ResolveDraftInsertion(
            Panel, targetIndex, elementJson,
            out var panel, out var snapshot);
        // A complete failed document still owns the next edit transaction.
        if (diagnostic is not null)
            return new(this, DashboardDraftEditIssue.InvalidElementInsertion)
            {
                InsertionDiagnostic = diagnostic
            };

        // The inserted element sits at targetIndex in the new panel, so its id there is the key
        // for the new authored document.
        return new(new DashboardDraft(
            catalog, panel, sourcePanel,
            sourceElements.Add(panel.Elements[targetIndex].Id, snapshot)), null);
    }

    /// <summary>Copies an authored element as an independent new element identity.</summary>
    public DashboardDraftEditResult CopyElement(
        string expectedDraftRevision,
        string elementId,
        int targetIndex,
        string newElementId)
    {
        // Checks run in a fixed order: revision, source element, target index, new id format, and
        // then id uniqueness. The first failure decides the reported issue.
        if (expectedDraftRevision != DraftRevision)
            return new(this, DashboardDraftEditIssue.RevisionMismatch);
        var index = FindElement(elementId);
        if (index < 0)
            return new(this, DashboardDraftEditIssue.ElementMissing);
        // The index counts positions before the copy is inserted, so Length appends the copy.
        if (targetIndex < 0 || targetIndex > Panel.Elements.Length)
            return new(this, DashboardDraftEditIssue.TargetIndexOutOfRange);
        if (newElementId is null || !OpaqueQueryToken.IsValid(newElementId))
            return new(this, DashboardDraftEditIssue.InvalidElementCopy)
            {
                CopyDiagnostic = new(
                    DashboardCatalogIssue.InvalidElement,
                    "/newElementId", newElementId)
            };
        // Uniqueness is checked against the authored documents, which hold one entry for each
        // element in the draft.
        if (sourceElements.ContainsKey(newElementId))
            return new(this, DashboardDraftEditIssue.InvalidElementCopy)
            {
                CopyDiagnostic = new(
                    DashboardCatalogIssue.DuplicateElement,
                    "/newElementId", newElementId)
            };

        // The copy keeps the original's resolved content, bindings and settings, and only its
        // identity changes. No interaction edges are added for it, and the panel document is left
        // untouched.
        var original = Panel.Elements[index];
        var copy = original with { Id = newElementId };
        // Starts from the original's authored JSON so that its other authored members survive,
        // then overwrites only "id".
        var source = JsonObject.Create(sourceElements[original.Id])!;
        source["id"] = newElementId;
        var elements = sourceElements.Add(
            newElementId, JsonSerializer.SerializeToElement(source));
        var panel = Panel with
        {
            Elements = Panel.Elements.Insert(targetIndex, copy)
        };
        return new(new DashboardDraft(catalog, panel, sourcePanel, elements), null);
    }

    /// <summary>
    /// Removes an authored element from this draft only. Incident edge declarations
    /// require an explicit flag, and those declarations are removed together.
    /// </summary>
    public DashboardDraftEditResult RemoveElement(
        string expectedDraftRevision,
        string elementId,
        bool removeIncidentEdges = false)
    {
        // With the default flag false, removing an element that has edges is refused, and the
        // refusal lists those edges so the caller can confirm.
        if (expectedDraftRevision != DraftRevision)
            return new(this, DashboardDraftEditIssue.RevisionMismatch);
        var index = FindElement(elementId);
        if (index < 0)
            return new(this, DashboardDraftEditIssue.ElementMissing);

        var id = Panel.Elements[index].Id;
        // An edge counts as incident if the element is its source or its target. For example,
        // removing "b" catches both a→b and b→c.
        var incident = Panel.InteractionEdges
            .Where(edge => edge.Declaration.SourceElementId == id ||
                edge.Declaration.TargetElementId == id)
            .Select(edge => edge.Declaration).ToImmutableArray();
        if (!incident.IsEmpty && !removeIncidentEdges)
            return new(this, DashboardDraftEditIssue.IncidentEdgesRequireConfirmation)
            {
                IncidentEdges = incident
            };

        var panel = Panel with
        {
            Elements = Panel.Elements.RemoveAt(index)
        };
        // The panel document changes only when edges are dropped. A removal with no incident edges
        // reuses the same authored panel JSON.
        var panelJson = sourcePanel;
        if (!incident.IsEmpty)
        {
            panel = panel with
            {
                InteractionEdges = Panel.InteractionEdges
                    .Where(edge => edge.Declaration.SourceElementId != id &&
                        edge.Declaration.TargetElementId != id).ToImmutableArray()
            };
            // Called on the receiver, which still holds the old edge list, because
            // WriteInteractionEdges finds each surviving edge's authored JSON by its position in
            // that old list.
            panelJson = WriteInteractionEdges(
                panel.InteractionEdges.Select(edge => edge.Declaration).ToImmutableArray());
        }
        // IncidentEdges is also set on success, as the list of edges removed with the element. It
        // is empty when none were removed.
        return new(new DashboardDraft(
            catalog, panel, panelJson,
            sourceElements.Remove(id)), null) { IncidentEdges = incident };
    }

    /// <summary>
    /// Reorders only the immutable sequence of an authored element in this draft.
    /// Stable identity, content, formatting, and properties remain unchanged.
    /// </summary>
    public DashboardDraftEditResult Move(
        string expectedDraftRevision, string elementId, int targetIndex)
    {
        // Unlike most edits, rejected moves return no draft in the result.
        if (expectedDraftRevision != DraftRevision)
            return new(null, DashboardDraftEditIssue.RevisionMismatch);
        var elements = Panel.Elements;
        // Unlike insert and copy, the upper bound excludes Length, because a moved element takes
        // one of the existing positions.
        if (targetIndex < 0 || targetIndex >= elements.Length)
            return new(null, DashboardDraftEditIssue.TargetIndexOutOfRange);
        var sourceIndex = FindElement(elementId);
        if (sourceIndex < 0)
            return new(null, DashboardDraftEditIssue.ElementMissing);
        // Moving an element onto its own position is an accepted no-op that keeps the current
        // revision token.
        if (sourceIndex == targetIndex)
            return new(this, null);

        // ToBuilder sizes the builder to the current length. Removing and then inserting one
        // element restores that count, which MoveToImmutable requires. Example: moving A in
        // [A,B,C] to index 2 gives [B,C] and then [B,C,A].
        var mutable = elements.ToBuilder();
        mutable.RemoveAt(sourceIndex);
        mutable.Insert(targetIndex, elements[sourceIndex]);
        var panel = Panel with { Elements = mutable.MoveToImmutable() };
        // Only the order changes, and the authored documents are untouched. Export writes elements
        // in Panel.Elements order, so the move appears there.
        return new(new DashboardDraft(catalog, panel, sourcePanel, sourceElements), null);
    }

    /// <summary>
    /// Same validation and rewrite as EditProperties, applied to the schema's formatting settings
    /// and the authored "formatting" member.
    /// </summary>
    public DashboardDraftEditResult EditFormatting(
        string expectedDraftRevision,
        string elementId,
        ImmutableArray<DashboardSetting> changes) =>
        EditSettings(expectedDraftRevision, elementId, changes, editFormatting: true);

    /// <summary>
    /// Applied to the schema's property settings and the authored "properties" member.
    /// </summary>
    public DashboardDraftEditResult EditProperties(
        string expectedDraftRevision,
        string elementId,
        ImmutableArray<DashboardSetting> changes) =>
        EditSettings(expectedDraftRevision, elementId, changes, editFormatting: false);

    /// <summary>
    /// Replaces the binding for one slot, or adds it when the element has no binding for that slot
    /// yet.
    /// </summary>
    public DashboardDraftEditResult EditBinding(
        string expectedDraftRevision,
        string elementId,
        DashboardElementBinding binding)
    {
        if (expectedDraftRevision != DraftRevision)
            return new(this, DashboardDraftEditIssue.RevisionMismatch);
        var index = FindElement(elementId);
        if (index < 0)
            return new(this, DashboardDraftEditIssue.ElementMissing);
        // A null binding is reported as a binding diagnostic rather than thrown.
        if (binding is null)
            return Reject(new DashboardCatalogDiagnostic(
                DashboardCatalogIssue.InvalidBinding, "/binding"));

        var element = Panel.Elements[index];
        // Finds the existing binding with the same slot. When none matches, slotIndex ends at
        // Bindings.Length, which the catalog and WriteElementBinding treat as an append.
        var slotIndex = 0;
        while (slotIndex < element.Bindings.Length &&
            element.Bindings[slotIndex].Slot != binding.Slot)
            slotIndex++;

        var current = sourceElements[element.Id];
        // The catalog returns a full replacement panel, and that panel becomes the new draft's
        // Panel.
        var diagnostic = catalog.ResolveDraftBinding(
            Panel, index, current, slotIndex, binding,
            out var replacement);
        if (diagnostic is not null)
            return Reject(diagnostic);
        // If resolution produced the same bindings as before, nothing changes and the revision
        // token is kept.
        if (element.Bindings.SequenceEqual(replacement.Elements[index].Bindings))
            return new(this, null);

        // Uses slotIndex as a position in the authored "bindings" array, so it relies on that
        // array being in the same order as the resolved bindings.
        var source = WriteElementBinding(current, slotIndex, binding);
        return new(new DashboardDraft(
            catalog, replacement, sourcePanel,
            sourceElements.SetItem(element.Id, source)), null);
    }

    /// <summary>
    /// Every binding rejection keeps this draft and reports the diagnostic under
    /// InvalidBindingEdit.
    /// </summary>
    private DashboardDraftEditResult Reject(DashboardCatalogDiagnostic diagnostic) =>
        new(this, DashboardDraftEditIssue.InvalidBindingEdit)
        {
            BindingDiagnostic = diagnostic
        };

    public DashboardDraftEditResult EditFilter(
        string expectedDraftRevision,
        string elementId,
        QueryCondition baseFilter,
        ImmutableArray<QueryCondition> localExclusions)
    {
        if (expectedDraftRevision != DraftRevision)
            return new(this, DashboardDraftEditIssue.RevisionMismatch);
        var index = FindElement(elementId);
        if (index < 0)
            return new(this, DashboardDraftEditIssue.ElementMissing);
        var element = Panel.Elements[index];

        // The catalog checks the base filter and local exclusions against the element and returns
        // the normalized filter.
        var diagnostic = catalog.ResolveDraftFilter(
            element, baseFilter, localExclusions,
            out var filter);
        if (diagnostic is not null)
            return new(this, DashboardDraftEditIssue.InvalidFilterEdit)
            {
                FilterDiagnostic = diagnostic
            };

        // The varying governed-filter baseline equals the contract's default normal form,
        // while its omission remains distinct. Hence these contract-normalized forms are
        // exactly omitted-versus-null preservation, never broadened to any core element.
        var currentNode = JsonSerializer.SerializeToNode(element.Filter, DashboardCatalog.JsonFormat);
        // Both filters are serialized in the catalog's JSON format and compared as trees, so they
        // are judged equal by their normalized content rather than by object identity.
        var replacementNode = JsonSerializer.SerializeToNode(filter, DashboardCatalog.JsonFormat);
        if (JsonNode.DeepEquals(currentNode, replacementNode))
            return new(this, null);

        // Starts from the authored element JSON so that members outside "filter" are kept.
        var source = JsonObject.Create(sourceElements[element.Id])!;
        // When an authored filter object exists, only its two edited members are replaced, and any
        // other authored members of the filter stay. A missing or null baseFilter becomes JSON
        // null.
        if (source["filter"] is JsonObject sourceFilter)
        {
            // DeepClone is needed because these nodes already belong to replacementNode, and a
            // JsonNode can have only one parent.
            var requested = replacementNode!.AsObject();
            sourceFilter["baseFilter"] = requested["baseFilter"]?.DeepClone();
            sourceFilter["localExclusions"] =
                requested["localExclusions"]!.DeepClone();
        }
        else
        {
            // replacementNode has no parent, so it can be attached directly.
            source["filter"] = replacementNode;
        }

        return ReplaceElement(index, element with { Filter = filter },
            JsonSerializer.SerializeToElement(source));
    }

    /// <summary>
    /// Replaces only this element's authored grain-level list. An identical multiset
    /// remains a bounded no-op. Report-compatible query identity cannot be changed here.
    /// </summary>
    public DashboardDraftEditResult EditDrillDownLevels(
        string expectedDraftRevision,
        string elementId,
        ImmutableArray<DashboardDrillDownLevel> levels)
    {
        // Same revision and element checks as the other element edits.
        if (expectedDraftRevision != DraftRevision)
            return new(this, DashboardDraftEditIssue.RevisionMismatch);
        var index = FindElement(elementId);
        if (index < 0)
            return new(this, DashboardDraftEditIssue.ElementMissing);
        var element = Panel.Elements[index];
        // Static resolution: this check uses only the element and the requested levels, not
        // catalog state.
        var diagnostic = DashboardCatalog.ResolveDraftDrillDownLevels(
            element, levels, out var replacement);
        if (diagnostic is not null)
            return new(this, DashboardDraftEditIssue.InvalidDrillDownEdit)
            {
                DrillDownDiagnostic = diagnostic
            };
        // Compared position by position: ids and key bindings must match in the same order for the
        // edit to count as a no-op.
        if (element.DrillDownLevels.Length == replacement.Length &&
            element.DrillDownLevels.Zip(replacement).All(pair =>
                pair.First.Id == pair.Second.Id &&
                pair.First.KeyBindings.SequenceEqual(pair.Second.KeyBindings)))
            return new(this, null);

        var source = JsonObject.Create(sourceElements[element.Id])!;
        // An absent array is treated as empty, so every requested level then starts as a new
        // object. ToDictionary throws if two authored levels share an id.
        var original = source["drillDownLevels"] as JsonArray ?? [];
        var originalById = original.ToDictionary(
            level => level!["id"]!.GetValue<string>(),
            level => level!.AsObject(), StringComparer.Ordinal);
        var authoredLevels = new JsonArray();
        // The output follows the requested order. A level already present keeps a clone of its
        // authored object, with its extra members, and only "keySlots" is rewritten. An unknown id
        // gets a new object with just "id" and "keySlots". Authored levels that were not requested
        // are dropped.
        foreach (var level in levels)
        {
            var authored = originalById.TryGetValue(level.Id, out var current)
                ? (JsonObject)current.DeepClone()
                : new JsonObject { ["id"] = level.Id };
            authored["keySlots"] =
                JsonSerializer.SerializeToNode(level.KeySlots);
            authoredLevels.Add(authored);
        }
        source["drillDownLevels"] = authoredLevels;
        return ReplaceElement(index, element with { DrillDownLevels = replacement },
            JsonSerializer.SerializeToElement(source));
    }

    /// <summary>
    /// Shared end step for filter and drill-down edits. It keeps each edge's resolved target in
    /// step with the replaced element.
    /// </summary>
    private DashboardDraftEditResult ReplaceElement(
        int index, ResolvedDashboardElement element, JsonElement source)
    {
        // Edges hold a resolved copy of their target element, so any edge aimed at this id must
        // receive the new copy. Otherwise planners would see stale target content.
        IEnumerable<ResolvedDashboardInteractionEdge> edges =
            Panel.InteractionEdges.Select(edge => edge.Target.Id == element.Id
                ? edge with { Target = element }
                : edge);
        var panel = Panel with
        {
            Elements = Panel.Elements.SetItem(index, element),
            InteractionEdges = edges.ToImmutableArray()
        };
        return new(new DashboardDraft(
            catalog, panel, sourcePanel,
            sourceElements.SetItem(element.Id, source)), null);
    }

    /// <summary>
    /// Replaces the whole edge list with the requested declarations, in the requested order.
    /// </summary>
    public DashboardDraftEditResult EditInteractionEdges(
        string expectedDraftRevision,
        ImmutableArray<DashboardInteractionEdge> edges)
    {
        if (expectedDraftRevision != DraftRevision)
            return new(this, DashboardDraftEditIssue.RevisionMismatch);

        var diagnostic = catalog.ResolveDraftInteractionEdges(
            Panel, edges, out var interactionEdges);
        if (diagnostic is not null)
            return new(this, DashboardDraftEditIssue.InvalidInteractionEdit)
            {
                InteractionDiagnostic = diagnostic
            };

        // The comparison uses the caller's declarations rather than the resolved edges, so a
        // request that repeats the current list in the same order is a no-op.
        var current = Panel.InteractionEdges
            .Select(edge => edge.Declaration);
        if (current.SequenceEqual(edges))
            return new(this, null);

        var panel = Panel with { InteractionEdges = interactionEdges };
        // Called on the receiver so that edges carried over keep their authored JSON from the
        // current positions.
        return new(new DashboardDraft(
            catalog, panel, WriteInteractionEdges(edges), sourceElements), null);
    }

    private JsonElement WriteInteractionEdges(
        ImmutableArray<DashboardInteractionEdge> edges)
    {
        // Rebuilds the panel's "interactionEdges" array. Edges already present are copied from
        // their authored JSON, found by their index in the current resolved list. This assumes
        // both lists share one order.
        var source = JsonObject.Create(sourcePanel)!;
        var original = source["interactionEdges"]?.AsArray();
        // Keys are declarations, so a requested edge is reused only if it equals a current
        // declaration. Example: with current [e1,e2] and a request for [e2,e3], the result is
        // [authored e2, new e3].
        var currentIndexes = new Dictionary<DashboardInteractionEdge, int>();
        for (var index = 0; index < Panel.InteractionEdges.Length; index++)
            currentIndexes.Add(Panel.InteractionEdges[index].Declaration, index);

        var sourceEdges = new JsonArray();
        foreach (var edge in edges)
        {
            // The clone keeps any extra authored members of an existing edge and detaches it from
            // the original array.
            if (currentIndexes.TryGetValue(edge, out var index))
                sourceEdges.Add(original![index]!.DeepClone());
            else
                sourceEdges.Add(new JsonObject
                {
                    ["sourceElementId"] = edge.SourceElementId,
                    ["sourceSlot"] = edge.SourceSlot,
                    ["targetElementId"] = edge.TargetElementId,
                    ["targetSlot"] = edge.TargetSlot
                });
        }

        // The new array replaces the old one, so edges left out of the request disappear from the
        // panel document.
        source["interactionEdges"] = sourceEdges;
        return JsonSerializer.SerializeToElement(source);
    }

    private DashboardDraftEditResult EditSettings(
        string expectedDraftRevision,
        string elementId,
        ImmutableArray<DashboardSetting> changes,
        bool editFormatting)
    {
        // Rejected formatting and property edits return no draft in the result.
        if (expectedDraftRevision != DraftRevision)
            return new(null, DashboardDraftEditIssue.RevisionMismatch);
        var index = FindElement(elementId);
        if (index < 0)
            return new(null, DashboardDraftEditIssue.ElementMissing);
        var element = Panel.Elements[index];
        var schema = editFormatting
            ? element.Schema.Formatting
            : element.Schema.Properties;

        // Validation runs before the empty check, so an empty change list still has to pass the
        // schema.
        var diagnostic = DashboardCatalog.ValidateSettingChanges(schema, changes);
        if (diagnostic is not null)
        {
            return editFormatting
                ? new(null, DashboardDraftEditIssue.InvalidFormattingEdit)
                {
                    FormattingDiagnostic = diagnostic
                }
                : new(null, DashboardDraftEditIssue.InvalidPropertyEdit)
                {
                    PropertyDiagnostic = diagnostic
                };
        }
        if (changes.IsEmpty)
            return new(this, null);

        // Indexes changes by name. Each match below removes its entry, so whatever is left
        // afterward names settings the element does not have yet.
        var requested = changes.ToDictionary(
            change => change.Name, StringComparer.Ordinal);
        var current = editFormatting ? element.Formatting : element.Properties;
        var replacement = current.ToBuilder();
        // Existing settings keep their positions, and a value is replaced only when it differs.
        // Example: [color=red, width=2] with changes [width=3, bold=true] gives [color=red,
        // width=3] and then bold=true appended.
        for (var sourceIndex = 0; sourceIndex < current.Length; sourceIndex++)
        {
            var original = current[sourceIndex];
            if (!requested.Remove(original.Name, out var requestedChange))
                continue;
            if (!JsonElement.DeepEquals(original.Value, requestedChange.Value))
                replacement[sourceIndex] = requestedChange with
                {
                    // A freshly parsed document receives its root until cloned.
                    Value = requestedChange.Value.Clone()
                };
        }
        // Walks the original changes rather than the dictionary, so appended settings keep the
        // caller's order.
        foreach (var change in changes)
        {
            if (requested.ContainsKey(change.Name))
                replacement.Add(change with
                {
                    // The result outlives this concurrently owned changes array.
                    Value = change.Value.Clone()
                });
        }
        // Positions that were left alone still hold the original setting values, so this is true
        // when no value differed and no new name was added.
        if (replacement.SequenceEqual(current))
            return new(this, null);
        var settings = replacement.ToImmutable();
        var updated = editFormatting
            ? element with { Formatting = settings }
            : element with { Properties = settings };
        // Same target refresh as ReplaceElement: edges that point at this element receive the
        // updated copy.
        var updatedInteractionEdges = Panel.InteractionEdges.ToBuilder();
        for (var edgeIndex = 0; edgeIndex < updatedInteractionEdges.Count; edgeIndex++)
        {
            if (updatedInteractionEdges[edgeIndex].Target.Id == updated.Id)
                updatedInteractionEdges[edgeIndex] = updatedInteractionEdges[edgeIndex] with
                {
                    Target = updated
                };
        }
        var panel = Panel with
        {
            Elements = Panel.Elements.SetItem(index, updated),
            InteractionEdges = updatedInteractionEdges.ToImmutable()
        };
        var memberName = editFormatting ? "formatting" : "properties";
        // The authored document receives the full resolved settings list. WriteElementSettings
        // then rewrites only the entries whose values differ.
        var source = WriteElementSettings(
            sourceElements[updated.Id], memberName, settings);
        return new(new DashboardDraft(
            catalog, panel, sourcePanel,
            sourceElements.SetItem(updated.Id, source)), null);
    }

    /// <summary>Projects this exact revision's governed slot candidates from a selection.</summary>
    public DashboardInteractionPlanner? OpenInteractions(string selectionId)
    {
        // An invalid selection id gives no planner rather than a failure result.
        if (!OpaqueQueryToken.IsValid(selectionId))
            return null;
        // The planner receives this draft's panel and revision token, so its candidates belong to
        // this exact revision.
        return new DashboardInteractionPlanner(
            catalog, Panel, selectionId, DraftRevision);
    }

    /// <summary>
    /// Writes the current draft revision in its deterministic element order.
    /// Root and element fields remain the authored documents; bindings, filters,
    /// settings, and drill levels reflect this revision. The response shape is identical
    /// for a selected panel and an intent-draft portability package.
    /// It never suspends, so a caller may run it as one committed transaction.
    /// </summary>
    public JsonElement Export()
    {
        // Streams into a buffer: root members keep their authored order and content, and only
        // "elements" is rebuilt from the per-element documents.
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer flushes it, so the buffer is complete only after this block closes.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            foreach (var property in sourcePanel.EnumerateObject())
            {
                if (!property.NameEquals("elements"))
                {
                    property.WriteTo(writer);
                    continue;
                }

                writer.WriteStartArray("elements");
                // Order comes from the resolved panel and content from the authored documents.
                // Moves therefore show in the output, and element JSON keeps its authored members.
                foreach (var element in Panel.Elements)
                {
                    var source = sourceElements[element.Id];
                    source.WriteTo(writer);
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }

        // The parsed document is disposed when this method returns, so the root is cloned into a
        // standalone element the caller can keep.
        using var copy = JsonDocument.Parse(buffer.WrittenMemory);
        return copy.RootElement.Clone();
    }

    /// <summary>
    /// Linear ordinal search returning -1 when no element matches. A null id matches nothing.
    /// </summary>
    private int FindElement(string id)
    {
        for (var i = 0; i < Panel.Elements.Length; i++)
            if (Panel.Elements[i].Id == id) return i;
        return -1;
    }

    private static JsonElement WriteElementBinding(
        JsonElement source,
        int slotIndex,
        DashboardElementBinding binding)
    {
        // Edits a mutable copy of the authored element and leaves the input unchanged. The four
        // binding fields are always overwritten, and other members of an existing binding object
        // stay.
        var node = JsonObject.Create(source)!;
        var bindings = node["bindings"]!.AsArray();
        JsonObject target;
        if (slotIndex >= bindings.Count)
        {
            target = new JsonObject { ["slot"] = binding.Slot };
        }
        else
        {
            target = bindings[slotIndex]!.AsObject();
        }

        target["classId"] = JsonValue.Create(binding.ClassId);
        target["attributeId"] = JsonValue.Create(binding.AttributeId);
        target["measureId"] = JsonValue.Create(binding.MeasureId);
        target["measureRevision"] = JsonValue.Create(binding.MeasureRevision);
        // A new binding object is added to the array only when the slot was not found, which is
        // when slotIndex equals the current count.
        if (slotIndex == bindings.Count)
            bindings.Add(target);
        return JsonSerializer.SerializeToElement(node);
    }

    private static JsonElement WriteElementSettings(
        JsonElement source,
        string memberName,
        ImmutableArray<DashboardSetting> settings)
    {
        // Maps each setting name to its resolved value. Names are removed as they are written, so
        // the names left afterward are the settings to append.
        var changes = settings.ToDictionary(
            setting => setting.Name,
            setting => setting.Value,
            StringComparer.Ordinal);
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            // Copies every element member unchanged except the settings array named by memberName.
            foreach (var property in source.EnumerateObject())
            {
                if (!property.NameEquals(memberName))
                {
                    property.WriteTo(writer);
                    continue;
                }

                writer.WriteStartArray(memberName);
                foreach (var setting in property.Value.EnumerateArray())
                {
                    var name = setting.GetProperty("name").GetString()!;
                    // An authored setting is copied unchanged when its value matches, or when its
                    // name is not in the map. Otherwise it is rewritten with only "value"
                    // replaced, and its other members stay in their authored order.
                    if (!changes.Remove(name, out var replacement) ||
                        JsonElement.DeepEquals(replacement, setting.GetProperty("value")))
                    {
                        setting.WriteTo(writer);
                        continue;
                    }

                    writer.WriteStartObject();
                    foreach (var settingMember in setting.EnumerateObject())
                    {
                        if (settingMember.NameEquals("value"))
                        {
                            writer.WritePropertyName("value");
                            replacement.WriteTo(writer);
                        }
                        else
                        {
                            settingMember.WriteTo(writer);
                        }
                    }
                    writer.WriteEndObject();
                }

                // Settings missing from the authored array are appended in resolved order, each as
                // a plain name and value object.
                foreach (var appended in settings)
                {
                    if (!changes.ContainsKey(appended.Name))
                        continue;
                    writer.WriteStartObject();
                    writer.WriteString("name", appended.Name);
                    writer.WritePropertyName("value");
                    appended.Value.WriteTo(writer);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }

        // Same as Export: the buffer is complete once the writer block closes, and the clone
        // outlives the disposed document.
        using var copy = JsonDocument.Parse(buffer.WrittenMemory);
        return copy.RootElement.Clone();
    }
}
