/*
 * Loads a dashboard catalog from JSON and validates it against a saved-filter publication, then
 * publishes edited panels as new catalog instances. Import parses the text and Load checks it in a
 * fixed order: the publication, the snapshot shape, the model context and revision, the model
 * index, the palette, the measures and then each panel. Panels resolve through the static Resolve*
 * chain: elements, then settings, bindings, filter and drill-down levels, and finally interaction
 * edges, which read the resolved elements. Each check stops at the first failure and returns a
 * diagnostic whose pointer locates the offending JSON. Publish and the internal ResolveDraft*
 * helpers reuse the same palette, model index and measure maps, so draft edits are checked by the
 * same rules as imported panels.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Instances are created only through Import and Publish, because the constructor is private.
/// Publish never changes the instance it is called on: it returns a new catalog built from copies.
/// </summary>
public sealed class DashboardCatalog
{
    /// <summary>
    /// Every deserialization in this class uses these options. Properties are read in camelCase,
    /// and a repeated property name is rejected rather than overwriting the earlier one.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonFormat = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
    };

    /// <summary>
    /// Holds the catalog JSON that Export returns. OpenDraft indexes its "panels" array by a
    /// panel's position in Panels, so this array and Panels must keep the same order. Publish
    /// appends to both together to keep them aligned.
    /// </summary>
    private readonly JsonElement document;
    /// <summary>
    /// Maps each panel id and revision to its resolved form. These are the same objects that appear
    /// in Panels. Publish checks this map both for the base revision and for a clash with the new
    /// revision.
    /// </summary>
    private readonly Dictionary<(string Id, string Revision), ResolvedDashboardRevision> revisions;
    private readonly SavedFilterPublication publication;
    /// <summary>
    /// The model index built in Load, with each class's References stored as an immutable array.
    /// Filters, bindings and draft edge mapping are all checked against it.
    /// </summary>
    private readonly PublishedModelCompatibilityAnalyzer.ModelIndex model;
    /// <summary>
    /// Palette schemas indexed by element kind with ordinal comparison, so kinds that differ only
    /// in letter case are treated as distinct.
    /// </summary>
    private readonly Dictionary<string, PaletteEntry> palette;
    /// <summary>
    /// Published measures keyed by id and revision. A binding must name both parts, and both must
    /// match an entry here.
    /// </summary>
    private readonly Dictionary<(string Id, string Revision), DashboardMeasure> measures;

    /// <summary>
    /// Performs no validation of its own. Callers pass pieces that Load or Publish have already
    /// resolved and kept consistent with one another.
    /// </summary>
    private DashboardCatalog(string modelContext, string modelRevision,
        ImmutableArray<DashboardElementSchema> schema, JsonElement document,
        ImmutableArray<ResolvedDashboardRevision> panels,
        Dictionary<(string, string), ResolvedDashboardRevision> revisions,
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        Dictionary<string, PaletteEntry> palette,
        Dictionary<(string, string), DashboardMeasure> measures)
    {
        ModelContext = modelContext;
        ModelRevision = modelRevision;
        Palette = schema;
        Panels = panels;
        this.document = document;
        this.revisions = revisions;
        this.publication = publication;
        this.model = model;
        this.palette = palette;
        this.measures = measures;
    }

    public string ModelContext { get; }
    public string ModelRevision { get; }
    /// <summary>
    /// The palette schemas exactly as they appeared in the snapshot. Lookups go through the private
    /// palette field, which indexes the same schemas by kind.
    /// </summary>
    public ImmutableArray<DashboardElementSchema> Palette { get; }
    public ImmutableArray<ResolvedDashboardRevision> Panels { get; }

    /// <summary>
    /// Returns null when no panel has exactly this id and revision pair. Matching uses ordinal
    /// string equality through the tuple key.
    /// </summary>
    public ResolvedDashboardRevision? ReadRevision(string id, string revision) =>
        revisions.GetValueOrDefault((id, revision));

    /// <summary>
    /// Returns null for an unknown panel. Otherwise the draft is given the resolved panel together
    /// with its JSON source, which is found at the panel's index in Panels within the stored
    /// "panels" array.
    /// </summary>
    public DashboardDraft? OpenDraft(string panelId, string panelRevision)
    {
        var panel = ReadRevision(panelId, panelRevision);
        return panel is null ? null :
            new DashboardDraft(this, panel, document.GetProperty(
                "panels")[Panels.IndexOf(panel)]);
    }

    /// <summary>
    /// Runs its checks in a fixed order: the draft itself, where it came from, the draft revision,
    /// the base panel revision, the new revision token and whether that revision is free. It then
    /// re-resolves the exported panel. The first failure returns a result that has no catalog. On
    /// success the new catalog gains the panel, and this catalog is left as it was.
    /// </summary>
    public DashboardDraftPublishResult Publish(DashboardDraft draft,
        string? expectedBasePanelRevision,
        string? expectedDraftRevision, string? newPanelRevision)
    {
        if (draft is null)
        {
            return new DashboardDraftPublishResult(null,
                new(DashboardCatalogIssue.InvalidDraft, "/draft"));
        }

        // A draft that this catalog did not create is rejected. Its panel and source JSON were
        // resolved against another catalog's state.
        if (!draft.OriginatesFrom(this))
        {
            return new DashboardDraftPublishResult(null,
                new(DashboardCatalogIssue.DraftPublicationMismatch, "/draft"));
        }

        // The caller must pass the draft revision it last saw. Any difference, including null
        // compared with a non-null revision, rejects the publish.
        if (draft.DraftRevision != expectedDraftRevision)
        {
            return new DashboardDraftPublishResult(null, new(
                DashboardCatalogIssue.DraftRevisionMismatch, "/draftRevision"));
        }

        var panel = draft.Panel;
        // The draft's base panel must still be the revision the caller expects, and that revision
        // must still be in this catalog's map.
        if (panel.Revision != expectedBasePanelRevision ||
            !revisions.ContainsKey((panel.Id, panel.Revision)))
        {
            return new DashboardDraftPublishResult(null, new(
                DashboardCatalogIssue.BasePanelRevisionMismatch,
                "/basePanelRevision", panel.Id));
        }

        // A null revision is reported as an invalid panel at "/newPanelRevision", in the same way
        // as a malformed token.
        if (newPanelRevision is null || !OpaqueQueryToken.IsValid(newPanelRevision))
        {
            return new DashboardDraftPublishResult(null, new(
                DashboardCatalogIssue.InvalidPanel, "/newPanelRevision",
                newPanelRevision));
        }

        // Only the revision part is new, so an id that is already published can gain further
        // revisions. Publishing the same revision twice fails here.
        var identity = (panel.Id, newPanelRevision);
        if (revisions.ContainsKey(identity))
        {
            return new DashboardDraftPublishResult(null, new(
                DashboardCatalogIssue.DuplicatePanelRevision,
                "/newPanelRevision", newPanelRevision));
        }

        // The draft's JSON is copied and its revision is overwritten with the new one. It is then
        // read back into a declaration, so the published panel passes the same declaration checks
        // as an imported one.
        var exported = JsonObject.Create(draft.Export())!;
        exported["revision"] = newPanelRevision;
        var declaration = exported.Deserialize<DashboardPanelRevision>(JsonFormat)!;
        // The pointer is the index the panel will take. For example, with three panels the path is
        // "/panels/3".
        var path = Item("/panels", Panels.Length);
        if (!IsValidPanelDeclaration(declaration))
        {
            return new DashboardDraftPublishResult(null, new(
                DashboardCatalogIssue.InvalidPanel, path, declaration?.Id));
        }

        // Passing true makes ResolveEdges also require that every edge can be mapped against the
        // model. Import skips this check.
        var diagnostic = ResolvePanel(declaration, path, palette, publication,
            model, measures, out var resolved, requireCompatibleEdges: true);
        if (diagnostic is not null)
        {
            return new DashboardDraftPublishResult(null, diagnostic);
        }

        // The stored JSON is wrapped as a mutable object, the exported panel is appended to its
        // "panels" array, and the result is read back into a JsonElement. The new entry takes the
        // same index as the resolved panel in Panels.Add(resolved), so OpenDraft's positional
        // lookup stays correct.
        var catalog = JsonObject.Create(document)!;
        catalog["panels"]!.AsArray().Add(exported);
        // A copy of the revision map, so this catalog's own map keeps only its original entries.
        var updatedRevisions = new Dictionary<(string Id, string Revision),
            ResolvedDashboardRevision>(revisions) { [identity] = resolved };
        // The new catalog shares this catalog's palette, model index and measure maps, because
        // Publish does not change them.
        return new DashboardDraftPublishResult(new DashboardCatalog(
            ModelContext, ModelRevision, Palette, catalog.Deserialize<JsonElement>(),
            Panels.Add(resolved), updatedRevisions, publication, model, palette, measures), null);
    }

    /// <summary>
    /// Returns null when the selection id is not a valid token or the panel revision is unknown.
    /// </summary>
    public DashboardInteractionPlanner? OpenInteractions(string panelId,
        string panelRevision, string? selectionId) =>
        OpaqueQueryToken.IsValid(selectionId) &&
        ReadRevision(panelId, panelRevision) is { } panel
            ? new DashboardInteractionPlanner(this, panel, selectionId) : null;

    /// <summary>
    /// Captures against this catalog's own publication and model index, so callers do not pass
    /// them.
    /// </summary>
    internal SavedFilterCapture CaptureFilter(int classId, QueryCondition condition) =>
        CaptureFilter(publication, model, classId, condition);

    /// <summary>
    /// Parses one element from JSON text and checks it for insertion at the given index.
    /// allowOpaqueSettings is false here, so settings the palette does not define are rejected. The
    /// index must lie between 0 and Elements.Length, because ImmutableArray.Insert throws otherwise
    /// and only JsonException is caught here. On any failure, revised is the unchanged panel and
    /// source is default. Interaction edges are not re-resolved by this method.
    /// </summary>
    internal DashboardCatalogDiagnostic? ResolveDraftInsertion(
        ResolvedDashboardRevision panel, int index, string? elementJson,
        out ResolvedDashboardRevision revised, out JsonElement source)
    {
        revised = panel;
        source = default;
        var path = Item("/elements", index);
        if (elementJson is null)
        {
            return new(DashboardCatalogIssue.InvalidElement, path);
        }

        try
        {
            using var document = JsonDocument.Parse(elementJson,
                new JsonDocumentOptions { AllowDuplicateProperties = false });
            var element = document.RootElement.Deserialize<DashboardElement>(JsonFormat);
            if (!IsValidElementDeclaration(element))
            {
                return new(DashboardCatalogIssue.InvalidElement, path, element?.Id);
            }

            // ResolveElement does not compare an element with its siblings, so uniqueness of the
            // id within the panel is checked here.
            if (panel.Elements.Any(sibling => sibling.Id == element.Id))
            {
                return new(DashboardCatalogIssue.DuplicateElement, path + "/id",
                    element.Id);
            }

            var diagnostic = ResolveElement(element, path, palette, publication, model,
                measures, out var resolved, allowOpaqueSettings: false);
            if (diagnostic is not null)
            {
                return diagnostic;
            }

            // The parsed document is disposed when the using block ends. Cloning keeps the
            // element's JSON valid for the draft to store afterward.
            source = document.RootElement.Clone();
            revised = panel with { Elements = panel.Elements.Insert(index, resolved) };
            return null;
        }
        catch (JsonException exception)
        {
            // Covers both malformed text and a failed deserialization. The exception's path points
            // inside the element, while the diagnostic's path points to the element's slot.
            return new(DashboardCatalogIssue.InvalidJson, path)
            {
                JsonPath = exception.Path,
            };
        }
    }

    /// <summary>
    /// Rebuilds the declaration from the element's stored JSON and places the binding at slotIndex.
    /// A slotIndex equal to Bindings.Length appends the binding. Any other index must already
    /// exist, because SetItem throws outside the array. Opaque settings are tolerated here because
    /// the element may already contain settings the palette does not define. These settings are not
    /// copied into the resolved element.
    /// </summary>
    internal DashboardCatalogDiagnostic? ResolveDraftBinding(
        ResolvedDashboardRevision panel, int index, JsonElement sourceElement,
        int slotIndex, DashboardElementBinding binding,
        out ResolvedDashboardRevision revised)
    {
        revised = panel;
        var declaration = sourceElement.Deserialize<DashboardElement>(JsonFormat)!;
        // Replacing a binding in place preserves the slot order; drill-down
        // levels keyed on the old binding are validated again.
        var bindings = slotIndex == declaration.Bindings.Length ?
            declaration.Bindings.Add(binding) :
            declaration.Bindings.SetItem(slotIndex, binding);
        var diagnostic = ResolveElement(declaration with { Bindings = bindings },
            Item("/elements", index), palette, publication, model, measures,
            out var resolved, allowOpaqueSettings: true);
        if (diagnostic is not null)
        {
            return diagnostic;
        }

        // Replaces the element at the same index, so the order of elements in the panel does not
        // change.
        var elements = panel.Elements.SetItem(index, resolved);
        // A new binding can change a slot's attribute or remove its date-range support. Every
        // existing edge is therefore resolved again, from its original declaration, against the
        // updated elements. No model is passed, so the mechanical mapping check is skipped.
        var edgeDiagnostic = ResolveEdges(
            panel.InteractionEdges.Select(edge => edge.Declaration).ToImmutableArray(),
            "/interactionEdges", elements, out var edges);
        if (edgeDiagnostic is not null)
        {
            return edgeDiagnostic;
        }

        revised = panel with { Elements = elements, InteractionEdges = edges };
        return null;
    }

    /// <summary>
    /// Passes the model index, so each edge must also satisfy
    /// DashboardInteractionPlanner.CanMapEdge, as it must in Publish.
    /// </summary>
    internal DashboardCatalogDiagnostic? ResolveDraftInteractionEdges(
        ResolvedDashboardRevision panel, ImmutableArray<DashboardInteractionEdge> declarations,
        out ImmutableArray<ResolvedDashboardInteractionEdge> edges) =>
        ResolveEdges(declarations, "/interactionEdges", panel.Elements, out edges, model);

    /// <summary>
    /// Builds a filter for an element from a base condition and local exclusions, then validates it
    /// through ResolveFilter. A default exclusions array is rejected before anything else is done.
    /// </summary>
    internal DashboardCatalogDiagnostic? ResolveDraftFilter(
        ResolvedDashboardElement element, QueryCondition? baseFilter,
        ImmutableArray<QueryCondition> localExclusions,
        out DashboardElementFilter? resolved)
    {
        resolved = null;
        if (localExclusions.IsDefault)
        {
            return new(DashboardCatalogIssue.InvalidElementFilter,
                "/filter/localExclusions");
        }

        // When the element already has a filter, that filter's class is kept, whatever classes the
        // bindings use.
        int? requested = element.Filter?.ClassId;
        if (requested is null)
        {
            // With no existing filter, no base condition and no exclusions, the result is no
            // filter at all. This succeeds, and resolved stays null.
            if (baseFilter is null && localExclusions.IsEmpty)
            {
                return null;
            }

            // The class is inferred only when all attribute and measure bindings agree on one
            // class. ?? falls back to the measure's class when a binding has no attribute.
            // Take(2) is enough to tell one class from several: bindings on classes
            // 7 and 7 give [7]; on 7 and 9 they give [7, 9] and fail; with no class-bearing
            // bindings the result is [] and also fails.
            int[] referenced = element.Bindings
                .Select(binding => binding.Attribute?.ClassId ??
                    binding.Measure?.Definition.ClassId)
                .OfType<int>()
                .Distinct()
                .Take(2)
                .ToArray();
            if (referenced.Length != 1)
            {
                return new(DashboardCatalogIssue.InvalidElementFilter,
                    "/filter/classId");
            }

            // The one class shared by the bindings becomes the filter's class.
            requested = referenced[0];
        }

        var candidate = new DashboardElementFilter(requested.Value,
            baseFilter, localExclusions);
        // The candidate filter goes through the same validation that imported filters receive,
        // including capture of every condition.
        return ResolveFilter(candidate, "/filter", publication, model, out resolved);
    }

    /// <summary>
    /// Checks a replacement hierarchy against the element's own schema and its current resolved
    /// bindings. A key slot can therefore refer only to a slot that is bound now.
    /// </summary>
    internal static DashboardCatalogDiagnostic? ResolveDraftDrillDownLevels(
        ResolvedDashboardElement element, ImmutableArray<DashboardDrillDownLevel> declarations,
        out ImmutableArray<ResolvedDashboardDrillDownLevel> levels) =>
        ResolveDrillDownLevels(declarations, "/drillDownLevels", element.Schema,
            element.Bindings, out levels);

    /// <summary>
    /// Returns the JSON held by this instance. After Publish, only the returned catalog's JSON
    /// contains the appended panel.
    /// </summary>
    public JsonElement Export() => document;

    /// <summary>
    /// A null string is reported as invalid JSON at the root pointer "". Parse errors and
    /// deserialization errors are both caught, and the exception's path is attached. All other
    /// validation happens in Load.
    /// </summary>
    public static DashboardCatalogLoad Import(SavedFilterPublication publication,
        string json)
    {
        if (json is null)
        {
            return new(null, new(DashboardCatalogIssue.InvalidJson, ""));
        }

        try
        {
            using var document = JsonDocument.Parse(json,
                new JsonDocumentOptions { AllowDuplicateProperties = false });
            // Load clones this element before storing it, because the document is disposed when
            // Import returns.
            var source = document.RootElement;
            return Load(publication, source.Deserialize<DashboardCatalogSnapshot>(
                JsonFormat), source);
        }
        catch (JsonException exception)
        {
            return new(null, new(DashboardCatalogIssue.InvalidJson, "")
            {
                JsonPath = exception.Path,
            });
        }
    }

    /// <summary>
    /// Validates a deserialized snapshot and builds the catalog. The checks run in this order:
    /// publication, snapshot shape, model context, model revision, model index, palette, measures
    /// and panels. The first failure returns a load that has no catalog.
    /// </summary>
    private static DashboardCatalogLoad Load(SavedFilterPublication publication,
        DashboardCatalogSnapshot? snapshot, JsonElement document)
    {
        // The publication needs a model and a valid model-context token. A null publication fails
        // here too.
        if (publication?.Model is not { } model ||
            !OpaqueQueryToken.IsValid(publication.ModelContext))
        {
            return new(null, new(DashboardCatalogIssue.InvalidPublication, ""));
        }

        // A default ImmutableArray throws when its Length or items are read. Rejecting default
        // arrays here lets the loops below read the panels, palette and measures directly.
        if (snapshot is null || snapshot.Panels.IsDefault ||
            snapshot.Palette.IsDefault || snapshot.Measures.IsDefault)
        {
            return new(null, new(DashboardCatalogIssue.InvalidSnapshot, ""));
        }

        // The snapshot must come from the same model context as the publication, and it must match
        // the revision of the publication's model.
        if (snapshot.ModelContext != publication.ModelContext)
        {
            return new(null, new(DashboardCatalogIssue.ModelContextMismatch,
                "/modelContext"));
        }

        if (snapshot.ModelRevision != model.ModelRevision)
        {
            return new(null, new(DashboardCatalogIssue.ModelRevisionMismatch,
                "/modelRevision"));
        }

        // Problems found while indexing are collected in this list. They are returned only when
        // indexing fails, attached to the diagnostic.
        var modelIssues = new List<PublishedModelCompatibilityIssue>();
        var modelIndex = PublishedModelCompatibilityAnalyzer.IndexModel(model,
            PublishedModelEvidenceSource.CurrentModel, modelIssues);
        if (modelIndex is null)
        {
            return new(null, new(DashboardCatalogIssue.InvalidPublication, "")
            {
                ModelIssues = modelIssues.ToImmutableArray(),
            });
        }

        // The entries are copied first with ToArray, because writing into modelIndex.Classes while
        // enumerating it directly would throw. Each class that has References is stored again with
        // those references as an immutable array.
        foreach (var (id, classModel) in modelIndex.Classes.ToArray())
        {
            if (classModel.References is { } references)
            {
                modelIndex.Classes[id] = classModel with
                {
                    References = references.ToImmutableArray(),
                };
            }
        }

        // The palette is indexed before any panel is resolved, because every element is looked up
        // in it by kind.
        if (IndexPalette(snapshot.Palette, out var palette) is { } paletteIssue)
        {
            return new(null, paletteIssue);
        }

        var publishedMeasures = new Dictionary<(string Id, string Revision),
            DashboardMeasure>();
        // Measures are bound in snapshot order. When binding fails, the path joins the item with
        // the inner pointer: an inner pointer P on the third measure gives "/measures/2" followed
        // by P.
        for (int index = 0; index < snapshot.Measures.Length; index++)
        {
            var path = Item("/measures", index);
            var bound = DashboardMeasure.Bind(snapshot.Measures[index],
                publication, modelIndex);
            if (bound.Measure is not { } measure)
            {
                var diagnostic = bound.Diagnostic!;
                return new(null, new(DashboardCatalogIssue.InvalidMeasure,
                    path + diagnostic.Pointer, snapshot.Measures[index]?.Id,
                    diagnostic));
            }

            // The same id may appear with different revisions, but a repeated id and revision pair
            // fails the whole load.
            if (!publishedMeasures.TryAdd((measure.Definition.Id,
                    measure.Definition.Revision), measure))
            {
                return new(null, new(DashboardCatalogIssue.DuplicateMeasureRevision,
                    path, measure.Definition.Id));
            }
        }

        var revisions = new Dictionary<(string, string), ResolvedDashboardRevision>();
        var panels = ImmutableArray.CreateBuilder<ResolvedDashboardRevision>(
            snapshot.Panels.Length);
        // Panels are checked in order, first the declaration, then uniqueness of the identity,
        // then resolution. They are added to the map and the builder together, so both keep the
        // snapshot order.
        for (int panelIndex = 0; panelIndex < snapshot.Panels.Length; panelIndex++)
        {
            var panel = snapshot.Panels[panelIndex];
            var path = Item("/panels", panelIndex);
            if (!IsValidPanelDeclaration(panel))
            {
                return new(null, new(DashboardCatalogIssue.InvalidPanel,
                    path, panel?.Id));
            }

            var panelIdentity = (panel.Id, panel.Revision);
            if (revisions.ContainsKey(panelIdentity))
            {
                return new(null, new(
                    DashboardCatalogIssue.DuplicatePanelRevision, path,
                    panel.Id));
            }

            // requireCompatibleEdges keeps its default of false here, so imported edges are not
            // checked against DashboardInteractionPlanner.CanMapEdge.
            var panelDiagnostic = ResolvePanel(panel, path, palette, publication, modelIndex,
                publishedMeasures, out var resolved);
            if (panelDiagnostic is not null)
            {
                return new(null, panelDiagnostic);
            }

            revisions.Add(panelIdentity, resolved);
            panels.Add(resolved);
        }

        // The builder's count equals its capacity, because every loop pass either adds a panel or
        // returns, and that is the condition MoveToImmutable requires. Clone keeps the JSON valid
        // after Import disposes its document.
        return new(new DashboardCatalog(snapshot.ModelContext, snapshot.ModelRevision,
            snapshot.Palette, document.Clone(), panels.MoveToImmutable(), revisions,
            publication, modelIndex, palette, publishedMeasures), null);
    }

    /// <summary>
    /// Checks only the panel's own fields. Elements are checked in ResolveElements, and a default
    /// InteractionEdges array is rejected in ResolveEdges.
    /// </summary>
    private static bool IsValidPanelDeclaration(
        [NotNullWhen(true)] DashboardPanelRevision? panel) =>
        panel is not null && OpaqueQueryToken.IsValid(panel.Id) &&
        OpaqueQueryToken.IsValid(panel.Revision) &&
        !string.IsNullOrWhiteSpace(panel.Name) && !panel.Elements.IsDefault;

    /// <summary>
    /// Resolves elements first, because edges read the elements' resolved bindings, schemas and
    /// filters. On failure, resolved is null, so callers must read it only when the returned
    /// diagnostic is null.
    /// </summary>
    private static DashboardCatalogDiagnostic? ResolvePanel(DashboardPanelRevision panel,
        string path, Dictionary<string, PaletteEntry> palette,
        SavedFilterPublication publication, PublishedModelCompatibilityAnalyzer.ModelIndex model,
        Dictionary<(string Id, string Revision), DashboardMeasure> measures,
        out ResolvedDashboardRevision resolved,
        bool requireCompatibleEdges = false)
    {
        resolved = null!;
        var elementDiagnostic = ResolveElements(panel.Elements,
            path + "/elements", palette, publication, model, measures,
            out var elements);
        if (elementDiagnostic is not null)
        {
            return elementDiagnostic;
        }

        var edgeDiagnostic = ResolveEdges(panel.InteractionEdges,
            path + "/interactionEdges", elements, out var edges,
            requireCompatibleEdges ? model : null);
        if (edgeDiagnostic is not null)
        {
            return edgeDiagnostic;
        }

        resolved = new ResolvedDashboardRevision(panel.Id, panel.Revision,
            panel.Name, elements) { InteractionEdges = edges };
        return null;
    }

    /// <summary>
    /// Validates each palette schema and indexes it by kind. An entry is added only after its
    /// interactions, properties, formatting and binding slots all pass, so a failed schema leaves
    /// nothing behind for its kind.
    /// </summary>
    private static DashboardCatalogDiagnostic? IndexPalette(
        ImmutableArray<DashboardElementSchema> input,
        out Dictionary<string, PaletteEntry> palette)
    {
        palette = new Dictionary<string, PaletteEntry>(StringComparer.Ordinal);
        for (int index = 0; index < input.Length; index++)
        {
            var schema = input[index];
            var path = Item("/palette", index);
            if (schema is null || !OpaqueQueryToken.IsValid(schema.Kind) ||
                schema.Properties.IsDefault || schema.Formatting.IsDefault ||
                schema.Bindings.IsDefault || schema.Interactions.IsDefault)
            {
                return new(DashboardCatalogIssue.InvalidPaletteSchema, path,
                    schema?.Kind);
            }

            if (palette.ContainsKey(schema.Kind))
            {
                return new(DashboardCatalogIssue.DuplicateElementKind,
                    path + "/kind", schema.Kind);
            }

            // Schema-level interactions must be valid tokens with no ordinal repeats. For example,
            // ["select", "select"] fails at "/interactions".
            if (schema.Interactions.Any(interaction =>
                    !OpaqueQueryToken.IsValid(interaction)) ||
                schema.Interactions.Distinct(StringComparer.Ordinal).Count() !=
                    schema.Interactions.Length)
            {
                return new(DashboardCatalogIssue.InvalidPaletteSchema,
                    path + "/interactions", schema.Kind);
            }

            // Properties and formatting are indexed separately, so the same setting name may
            // appear in both.
            var propertyDiagnostic = IndexSettings(schema.Properties,
                path + "/properties", out var properties);
            if (propertyDiagnostic is not null)
            {
                return propertyDiagnostic;
            }

            var formatDiagnostic = IndexSettings(schema.Formatting,
                path + "/formatting", out var formatting);
            if (formatDiagnostic is not null)
            {
                return formatDiagnostic;
            }

            var bindings = new Dictionary<string, DashboardBindingSchema>(
                StringComparer.Ordinal);
            for (int bindingIndex = 0; bindingIndex < schema.Bindings.Length;
                bindingIndex++)
            {
                var binding = schema.Bindings[bindingIndex];
                // The TryAdd runs last and only when the earlier checks pass, so it both detects a
                // repeated slot and records a new one. Every binding slot needs at least one
                // source and one type, and each of these must be a defined enum value.
                if (binding is null || !OpaqueQueryToken.IsValid(binding.Slot) ||
                    binding.Sources.IsDefaultOrEmpty || binding.Types.IsDefaultOrEmpty ||
                    binding.Sources.Any(source =>
                        !Enum.IsDefined(typeof(DashboardBindingSource), source)) ||
                    binding.Types.Any(type => !Enum.IsDefined(typeof(LegacyFieldType), type)) ||
                    !bindings.TryAdd(binding.Slot, binding))
                {
                    return new(DashboardCatalogIssue.InvalidPaletteSchema,
                        Item(path + "/bindings", bindingIndex), binding?.Slot);
                }

                // Binding interactions are optional, and a default array skips these checks. When
                // interactions are present, they must be unique valid tokens, and "dateRange" also
                // requires a Field source and a Date or DateTime type. For example, a slot with
                // Sources [Measure] and Interactions ["dateRange"] fails.
                if (!binding.Interactions.IsDefault && (binding.Interactions.Any(
                         interaction => !OpaqueQueryToken.IsValid(interaction)) ||
                     binding.Interactions.Distinct(StringComparer.Ordinal).Count() !=
                         binding.Interactions.Length ||
                     (binding.Interactions.Contains("dateRange") &&
                        (!binding.Sources.Contains(DashboardBindingSource.Field) ||
                         !binding.Types.Any(type => type is LegacyFieldType.Date or
                                LegacyFieldType.DateTime)))))
                {
                    return new(DashboardCatalogIssue.InvalidPaletteSchema,
                        Item(path + "/bindings", bindingIndex) + "/interactions",
                        binding.Slot);
                }
            }

            palette.Add(schema.Kind, new PaletteEntry(schema, properties,
                formatting, bindings));
        }

        return null;
    }

    /// <summary>
    /// Indexes setting rules by name with ordinal comparison. A null rule, an invalid name, an
    /// undefined type or a repeated name stops indexing at that item.
    /// </summary>
    private static DashboardCatalogDiagnostic? IndexSettings(
        ImmutableArray<DashboardSettingSchema> input, string path,
        out Dictionary<string, DashboardSettingSchema> settings)
    {
        settings = new Dictionary<string, DashboardSettingSchema>(StringComparer.Ordinal);
        for (int index = 0; index < input.Length; index++)
        {
            var setting = input[index];
            if (setting is null || !OpaqueQueryToken.IsValid(setting.Name) ||
                !Enum.IsDefined(typeof(LegacyFieldType), setting.Type) ||
                !settings.TryAdd(setting.Name, setting))
            {
                return new(DashboardCatalogIssue.InvalidPaletteSchema,
                    Item(path, index), setting?.Name);
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves a panel's elements in order. Element ids must be unique within the panel under
    /// ordinal comparison. On failure, elements stays empty.
    /// </summary>
    private static DashboardCatalogDiagnostic? ResolveElements(ImmutableArray<DashboardElement> input,
        string path, Dictionary<string, PaletteEntry> palette,
        SavedFilterPublication publication, PublishedModelCompatibilityAnalyzer.ModelIndex model,
        Dictionary<(string Id, string Revision), DashboardMeasure> measures,
        out ImmutableArray<ResolvedDashboardElement> elements)
    {
        elements = ImmutableArray<ResolvedDashboardElement>.Empty;
        var resolved = ImmutableArray.CreateBuilder<ResolvedDashboardElement>(input.Length);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < input.Length; index++)
        {
            var element = input[index];
            var elementPath = Item(path, index);
            if (!IsValidElementDeclaration(element))
            {
                return new(DashboardCatalogIssue.InvalidElement, elementPath, element?.Id);
            }

            if (!ids.Add(element.Id))
            {
                return new(DashboardCatalogIssue.DuplicateElement,
                    elementPath + "/id", element.Id);
            }

            var diagnostic = ResolveElement(element, elementPath, palette, publication,
                model, measures, out var entry);
            if (diagnostic is not null)
            {
                return diagnostic;
            }

            resolved.Add(entry);
        }

        elements = resolved.MoveToImmutable();
        return null;
    }

    /// <summary>
    /// Filter and DrillDownLevels are not checked here. A null filter means the element has none,
    /// and a default hierarchy is rejected in ResolveDrillDownLevels.
    /// </summary>
    private static bool IsValidElementDeclaration(
        [NotNullWhen(true)] DashboardElement? element) =>
        element is not null && OpaqueQueryToken.IsValid(element.Id) &&
        OpaqueQueryToken.IsValid(element.Kind) && !element.Properties.IsDefault &&
        !element.Formatting.IsDefault && !element.Bindings.IsDefault;

    /// <summary>
    /// Resolution runs in this order: kind, properties, formatting, bindings, filter, drill-down
    /// levels. The levels come last because their key slots must refer to resolved bindings.
    /// allowOpaqueSettings defaults to true for imports, while ResolveDraftInsertion passes false.
    /// </summary>
    private static DashboardCatalogDiagnostic? ResolveElement(DashboardElement element,
        string path, Dictionary<string, PaletteEntry> palette,
        SavedFilterPublication publication, PublishedModelCompatibilityAnalyzer.ModelIndex model,
        Dictionary<(string Id, string Revision), DashboardMeasure> measures,
        out ResolvedDashboardElement resolved,
        bool allowOpaqueSettings = true)
    {
        resolved = null!;
        if (!palette.TryGetValue(element.Kind, out var schema))
        {
            return new(DashboardCatalogIssue.UnsupportedElementKind,
                path + "/kind", element.Kind);
        }

        var propertyDiagnostic = ResolveSettings(element.Properties, schema.Properties,
            path + "/properties", out var properties, allowOpaqueSettings: allowOpaqueSettings);
        if (propertyDiagnostic is not null)
        {
            return propertyDiagnostic;
        }

        var formatDiagnostic = ResolveSettings(element.Formatting, schema.Formatting,
            path + "/formatting", out var formatting, allowOpaqueSettings: allowOpaqueSettings);
        if (formatDiagnostic is not null)
        {
            return formatDiagnostic;
        }

        var bindingDiagnostic = ResolveBindings(element.Bindings, schema.Bindings,
            path + "/bindings", model, measures, out var bindings);
        if (bindingDiagnostic is not null)
        {
            return bindingDiagnostic;
        }

        var filterDiagnostic = ResolveFilter(element.Filter, path + "/filter",
            publication, model, out var filter);
        if (filterDiagnostic is not null)
        {
            return filterDiagnostic;
        }

        var levelDiagnostic = ResolveDrillDownLevels(element.DrillDownLevels,
            path + "/drillDownLevels", schema.Schema, bindings, out var levels);
        if (levelDiagnostic is not null)
        {
            return levelDiagnostic;
        }

        resolved = new ResolvedDashboardElement(element.Id, schema.Schema, properties,
            formatting, bindings) { Filter = filter, DrillDownLevels = levels };
        return null;
    }

    /// <summary>
    /// A default array is rejected, and an empty array is accepted as no hierarchy. The bindings
    /// passed in have unique slots, because ResolveBindings rejects repeats, so the ToDictionary
    /// below does not throw.
    /// </summary>
    private static DashboardCatalogDiagnostic? ResolveDrillDownLevels(
        ImmutableArray<DashboardDrillDownLevel> input, string path,
        DashboardElementSchema schema, ImmutableArray<ResolvedDashboardBinding> bindings,
        out ImmutableArray<ResolvedDashboardDrillDownLevel> levels)
    {
        levels = ImmutableArray<ResolvedDashboardDrillDownLevel>.Empty;
        if (input.IsDefault)
        {
            return new(DashboardCatalogIssue.InvalidDrillDownHierarchy, path);
        }

        if (input.IsEmpty)
        {
            return null;
        }

        // A hierarchy of one level is not a drill-down. Elements that expose
        // drill-down but have no hierarchy use the empty default above.
        if (input.Length < 2 || !schema.Interactions.Contains("drillDown"))
        {
            return new(DashboardCatalogIssue.InvalidDrillDownHierarchy, path);
        }

        var slots = bindings.ToDictionary(binding => binding.Slot,
            StringComparer.Ordinal);
        var levelIds = new HashSet<string>(StringComparer.Ordinal);
        var attributes = new HashSet<PublishedAttributeId>();
        var resolved = ImmutableArray.CreateBuilder<ResolvedDashboardDrillDownLevel>(input.Length);
        // Level ids must be unique valid tokens, and each level needs at least one key slot.
        for (int index = 0; index < input.Length; index++)
        {
            var level = input[index];
            var levelPath = Item(path, index);
            if (level is null || !OpaqueQueryToken.IsValid(level.Id) ||
                !levelIds.Add(level.Id))
            {
                return new(DashboardCatalogIssue.InvalidDrillDownHierarchy,
                    levelPath + "/id", level?.Id);
            }

            if (level.KeySlots.IsDefaultOrEmpty)
            {
                return new(DashboardCatalogIssue.InvalidDrillDownHierarchy,
                    levelPath + "/keySlots", level.Id);
            }

            // Every key slot must be a field binding, and no two slots across
            // the hierarchy may key the same attribute.
            var keys = ImmutableArray.CreateBuilder<ResolvedDashboardBinding>(level.KeySlots.Length);
            for (int keyIndex = 0; keyIndex < level.KeySlots.Length; keyIndex++)
            {
                // The attribute set spans all levels. For example, if level A keys slot "region"
                // and level B keys "region" again, B fails, because that attribute is already
                // keyed. Measure bindings have no attribute and fail here too.
                if (OpaqueQueryToken.IsValid(level.KeySlots[keyIndex]) &&
                    slots.TryGetValue(level.KeySlots[keyIndex], out var binding) &&
                    binding.Attribute is { } attribute && attributes.Add(attribute))
                {
                    keys.Add(binding);
                    continue;
                }

                return new(DashboardCatalogIssue.InvalidDrillDownHierarchy,
                    Item(levelPath + "/keySlots", keyIndex), level.KeySlots[keyIndex]);
            }

            resolved.Add(new ResolvedDashboardDrillDownLevel(level.Id, keys.MoveToImmutable()));
        }

        levels = resolved.MoveToImmutable();
        return null;
    }

    /// <summary>
    /// A null filter succeeds with no filter. Otherwise the class must be published, exclusions
    /// must not be a default array, and the base condition and every exclusion must be captured.
    /// The resolved filter stores the captured conditions, not the input ones.
    /// </summary>
    private static DashboardCatalogDiagnostic? ResolveFilter(DashboardElementFilter? filter,
        string path, SavedFilterPublication publication, PublishedModelCompatibilityAnalyzer.ModelIndex model,
        out DashboardElementFilter? resolved)
    {
        resolved = null;
        if (filter is null)
        {
            return null;
        }

        if (!model.Classes.ContainsKey(filter.ClassId))
        {
            return new(DashboardCatalogIssue.ClassNotPublished, path + "/classId");
        }

        if (filter.LocalExclusions.IsDefault)
        {
            return new(DashboardCatalogIssue.InvalidElementFilter,
                path + "/localExclusions");
        }

        // The base condition is optional, so a filter may carry only exclusions.
        QueryCondition? baseFilter = null;
        if (filter.BaseFilter is { } predicate)
        {
            var diagnostic = Capture(predicate, path + "/baseFilter",
                out baseFilter);
            if (diagnostic is not null)
            {
                return diagnostic;
            }
        }

        var localExclusions = ImmutableArray.CreateBuilder<QueryCondition>(
            filter.LocalExclusions.Length);
        for (int index = 0; index < filter.LocalExclusions.Length; index++)
        {
            var diagnostic = Capture(filter.LocalExclusions[index],
                Item(path + "/localExclusions", index), out var captured);
            if (diagnostic is not null)
            {
                return diagnostic;
            }

            localExclusions.Add(captured);
        }

        resolved = filter with { BaseFilter = baseFilter,
            LocalExclusions = localExclusions.MoveToImmutable() };
        return null;

        // Only a null exclusion entry can reach the null branch, because the base condition is
        // passed here only when it is present. When capture fails, its validation result is
        // attached to the diagnostic.
        DashboardCatalogDiagnostic? Capture(QueryCondition? predicate, string pointer,
            out QueryCondition? captured)
        {
            captured = null;
            if (predicate is null)
            {
                return new(DashboardCatalogIssue.InvalidElementFilter, pointer);
            }

            var validation = CaptureFilter(publication, model,
                filter.ClassId, predicate);
            // The condition stored is the one the capture returns, and it is null when capture
            // fails.
            captured = validation.Filter?.OriginalCondition;
            return captured is null ? new(DashboardCatalogIssue.InvalidElementFilter,
                pointer) { FilterValidation = validation.Validation } : null;
        }
    }

    /// <summary>
    /// Delegates to SavedFilter.CaptureTemplate with the given publication, class and model. It
    /// passes an empty string-to-LegacyFieldType map and false for its remaining arguments.
    /// </summary>
    private static SavedFilterCapture CaptureFilter(SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex model, int classId, QueryCondition condition) =>
        SavedFilter.CaptureTemplate(publication, classId, condition,
            ImmutableDictionary<string, LegacyFieldType>.Empty, false, model);

    /// <summary>
    /// A default array is rejected, and an empty array succeeds with no edges. Element ids are
    /// unique in every caller, so the ToDictionary below does not throw. draftModel adds the
    /// mechanical mapping check that Publish and draft edge edits require.
    /// </summary>
    private static DashboardCatalogDiagnostic? ResolveEdges(
        ImmutableArray<DashboardInteractionEdge> input, string path,
        ImmutableArray<ResolvedDashboardElement> elements,
        out ImmutableArray<ResolvedDashboardInteractionEdge> edges,
        PublishedModelCompatibilityAnalyzer.ModelIndex? draftModel = null)
    {
        edges = ImmutableArray<ResolvedDashboardInteractionEdge>.Empty;
        if (input.IsDefault)
        {
            return new(DashboardCatalogIssue.InvalidInteractionEdge, path);
        }

        if (input.IsEmpty)
        {
            return null;
        }

        var byId = elements.ToDictionary(element => element.Id, StringComparer.Ordinal);
        var used = new HashSet<(string, string, string)>();
        var resolved = ImmutableArray.CreateBuilder<ResolvedDashboardInteractionEdge>(
            input.Length);
        for (int index = 0; index < input.Length; index++)
        {
            var edge = input[index];
            var edgePath = Item(path, index);
            if (edge is null || !OpaqueQueryToken.IsValid(edge.SourceElementId) ||
                !OpaqueQueryToken.IsValid(edge.SourceSlot) ||
                !OpaqueQueryToken.IsValid(edge.TargetElementId) ||
                !OpaqueQueryToken.IsValid(edge.TargetSlot))
            {
                return new(DashboardCatalogIssue.InvalidInteractionEdge, edgePath);
            }

            if (!byId.TryGetValue(edge.SourceElementId, out var source))
            {
                return new(DashboardCatalogIssue.InvalidInteractionEdge,
                    edgePath + "/sourceElementId", edge.SourceElementId);
            }

            // The slot is null when the source element does not bind SourceSlot. A "select" source
            // then passes the next check but fails the attribute check after it.
            var slot = source.Bindings.FirstOrDefault(binding => binding.Slot == edge.SourceSlot);
            // A source qualifies either through a "select" interaction on its schema or through a
            // date-range-capable slot. Failing both is reported against the source element.
            if (!source.Schema.Interactions.Contains("select") &&
                slot?.SupportsDateRange != true)
            {
                return new(DashboardCatalogIssue.InvalidInteractionEdge,
                    edgePath + "/sourceElementId", edge.SourceElementId);
            }

            if (slot?.Attribute is null)
            {
                return new(DashboardCatalogIssue.InvalidInteractionEdge,
                    edgePath + "/sourceSlot", edge.SourceSlot);
            }

            // The target must exist, allow "crossFilter" and have a filter. Cross-filtering needs
            // a filter on the target.
            if (!byId.TryGetValue(edge.TargetElementId, out var target) ||
                !target.Schema.Interactions.Contains("crossFilter") ||
                target.Filter is not { } targetFilter)
            {
                return new(DashboardCatalogIssue.InvalidInteractionEdge,
                    edgePath + "/targetElementId", edge.TargetElementId);
            }

            var targetSlot = target.Bindings.FirstOrDefault(binding => binding.Slot == edge.TargetSlot);
            // The target slot must be a field binding on the same class as the target's filter.
            // For example, with a filter on class 7, a slot bound to class 9 fails.
            if (targetSlot?.Attribute is not { } targetAttribute ||
                targetAttribute.ClassId != targetFilter.ClassId)
            {
                return new(DashboardCatalogIssue.InvalidInteractionEdge,
                    edgePath + "/targetSlot", edge.TargetSlot);
            }

            // Only one edge is allowed per source element, source slot and target element. Two
            // edges from the same source slot to different slots on the same target are therefore
            // duplicates.
            if (!used.Add((edge.SourceElementId, edge.SourceSlot, edge.TargetElementId)))
            {
                return new(DashboardCatalogIssue.DuplicateInteractionEdge,
                    edgePath, edge.TargetElementId);
            }

            // Draft saves also require that the edge can be mapped mechanically.
            if (draftModel is not null &&
                !DashboardInteractionPlanner.CanMapEdge(draftModel, slot, targetSlot))
            {
                return new(DashboardCatalogIssue.InvalidInteractionEdge,
                    edgePath + "/targetSlot", edge.TargetSlot);
            }

            // The declaration is kept so that ResolveDraftBinding can resolve the edge again
            // later.
            resolved.Add(new ResolvedDashboardInteractionEdge(edge, target, targetSlot));
        }

        edges = resolved.MoveToImmutable();
        return null;
    }

    /// <summary>
    /// Validates a partial list of changes. Missing required settings are allowed, but names
    /// outside the schema are not. ToDictionary throws if two rules share a name.
    /// </summary>
    internal static DashboardCatalogDiagnostic? ValidateSettingChanges(
        ImmutableArray<DashboardSettingSchema> schema, ImmutableArray<DashboardSetting> changes) =>
        ResolveSettings(changes,
            schema.ToDictionary(rule => rule.Name, StringComparer.Ordinal), "/changes",
            out _, requireAllSettings: false, allowOpaqueSettings: false);

    /// <summary>
    /// A default input is rejected. Each setting needs a valid name, a present value and a name not
    /// already used. A name without a rule is an error unless allowOpaqueSettings is set, and even
    /// then it is left out of the output. The builder has no fixed size because of those skipped
    /// entries, so ToImmutable is used rather than MoveToImmutable.
    /// </summary>
    private static DashboardCatalogDiagnostic? ResolveSettings(
        ImmutableArray<DashboardSetting> input, Dictionary<string, DashboardSettingSchema> rules,
        string path, out ImmutableArray<DashboardSetting> settings,
        bool requireAllSettings = true, bool allowOpaqueSettings = true)
    {
        settings = ImmutableArray<DashboardSetting>.Empty;
        if (input.IsDefault)
        {
            return new(DashboardCatalogIssue.InvalidSetting, path);
        }

        var resolved = ImmutableArray.CreateBuilder<DashboardSetting>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < input!.Length; index++)
        {
            var setting = input[index];
            var settingPath = Item(path, index);
            // An Undefined value kind means the setting carries no value at all. An explicit JSON
            // null has the Null kind and reaches the type check instead.
            if (setting is null || !OpaqueQueryToken.IsValid(setting.Name) ||
                setting.Value.ValueKind == JsonValueKind.Undefined)
            {
                return new(DashboardCatalogIssue.InvalidSetting, settingPath, setting?.Name);
            }

            if (!names.Add(setting.Name))
            {
                return new(DashboardCatalogIssue.DuplicateSetting,
                    settingPath + "/name", setting.Name);
            }

            if (!rules.TryGetValue(setting.Name, out var rule))
            {
                // Live rendering accepts future element properties only as
                // inert settings. Authoring still uses the closed palette.
                if (!allowOpaqueSettings)
                {
                    return new(DashboardCatalogIssue.UnsupportedSetting,
                        settingPath + "/name", setting.Name);
                }
            }
            else if (!MatchesType(setting.Value, rule.Type))
            {
                return new(DashboardCatalogIssue.SettingTypeMismatch,
                    settingPath + "/value", setting.Name);
            }
            else
            {
                resolved.Add(setting);
            }
        }

        // Opaque names also enter the name set, but only rules are checked here, so they cannot
        // satisfy or break this check.
        if (requireAllSettings)
        {
            foreach (var rule in rules.Values)
            {
                if (rule.Required && !names.Contains(rule.Name))
                {
                    return new(DashboardCatalogIssue.RequiredSettingMissing,
                        path, rule.Name);
                }
            }
        }

        settings = resolved.ToImmutable();
        return null;
    }

    /// <summary>
    /// Checks each binding's slot against the schema before checking for repeats, so an unknown
    /// slot is reported as unknown even if it repeats. Every required slot must be bound.
    /// MoveToImmutable is valid because each loop pass either adds or returns.
    /// </summary>
    private static DashboardCatalogDiagnostic? ResolveBindings(
        ImmutableArray<DashboardElementBinding> input,
        Dictionary<string, DashboardBindingSchema> rules, string path,
        PublishedModelCompatibilityAnalyzer.ModelIndex model, Dictionary<(string, string), DashboardMeasure> measures,
        out ImmutableArray<ResolvedDashboardBinding> bindings)
    {
        bindings = ImmutableArray<ResolvedDashboardBinding>.Empty;
        var resolved = ImmutableArray.CreateBuilder<ResolvedDashboardBinding>(input.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < input.Length; index++)
        {
            var binding = input[index];
            var bindingPath = Item(path, index);
            if (binding is null || !OpaqueQueryToken.IsValid(binding.Slot))
            {
                return new(DashboardCatalogIssue.InvalidBinding, bindingPath, binding?.Slot);
            }

            if (!rules.TryGetValue(binding.Slot, out var rule))
            {
                return new(DashboardCatalogIssue.UnknownBindingSlot,
                    bindingPath + "/slot", binding.Slot);
            }

            if (!seen.Add(binding.Slot))
            {
                return new(DashboardCatalogIssue.DuplicateBindingSlot,
                    bindingPath + "/slot", binding.Slot);
            }

            var diagnostic = ResolveBinding(binding, rule, bindingPath, model, measures, out var entry);
            if (diagnostic is not null)
            {
                return diagnostic;
            }

            resolved.Add(entry);
        }

        foreach (var rule in rules.Values)
        {
            if (rule.Required && !seen.Contains(rule.Slot))
            {
                return new(DashboardCatalogIssue.RequiredBindingMissing,
                    path, rule.Slot);
            }
        }

        bindings = resolved.MoveToImmutable();
        return null;
    }

    /// <summary>
    /// A binding must take exactly one of two shapes: a field (class and attribute, with no measure
    /// id or revision) or a measure (valid id and revision, with no class or attribute). A partial
    /// or mixed binding, such as ClassId 7 with no AttributeId, is an InvalidBinding. The resolved
    /// type must then be one the slot allows.
    /// </summary>
    private static DashboardCatalogDiagnostic? ResolveBinding(DashboardElementBinding binding,
        DashboardBindingSchema rule, string path, PublishedModelCompatibilityAnalyzer.ModelIndex model,
        Dictionary<(string Id, string Revision), DashboardMeasure> measures,
        out ResolvedDashboardBinding resolved)
    {
        resolved = null!;
        if (binding is { ClassId: int classId, AttributeId: int attributeId } &&
            binding.MeasureId is null && binding.MeasureRevision is null)
        {
            if (!rule.Sources.Contains(DashboardBindingSource.Field))
            {
                return new(DashboardCatalogIssue.UnsupportedBindingSource,
                    path, binding.Slot);
            }

            if (!model.Classes.ContainsKey(classId))
            {
                return new(DashboardCatalogIssue.ClassNotPublished,
                    path + "/classId", binding.Slot);
            }

            var attribute = new PublishedAttributeId(classId, attributeId);
            if (!model.Fields.TryGetValue(attribute, out var field))
            {
                return new(DashboardCatalogIssue.FieldNotPublished,
                    path + "/attributeId", binding.Slot);
            }

            // Date-range support needs both a Date or DateTime field and a slot schema that lists
            // "dateRange". ResolveEdges uses this flag to accept sources that lack "select".
            resolved = new ResolvedDashboardBinding(binding.Slot, field.Type,
                attribute, field, null)
            {
            SupportsDateRange = field.Type is LegacyFieldType.Date or
                LegacyFieldType.DateTime &&
                rule.Interactions.Contains("dateRange")
            };
        }
        else if (binding is { ClassId: null, AttributeId: null } &&
            binding.MeasureId is string measureId &&
            binding.MeasureRevision is string measureRevision &&
            OpaqueQueryToken.IsValid(measureId) &&
            OpaqueQueryToken.IsValid(measureRevision))
        {
            if (!rule.Sources.Contains(DashboardBindingSource.Measure))
            {
                return new(DashboardCatalogIssue.UnsupportedBindingSource,
                    path, binding.Slot);
            }

            // ID is entity identity; the immutable revision selects body
            // semantics. Resolve the compiled body, not mutable metadata.
            if (!measures.TryGetValue(
                (measureId, measureRevision), out var measure))
            {
                return new(DashboardCatalogIssue.MeasureRevisionNotPublished,
                    path + "/measureRevision", measureId);
            }

            // The binding's type comes from the measure's result type. It has no attribute, so it
            // cannot serve as a drill-down key or an edge slot.
            resolved = new ResolvedDashboardBinding(binding.Slot,
                measure.Definition.ResultType, null, null, measure);
        }
        else
        {
            return new(DashboardCatalogIssue.InvalidBinding, path, binding.Slot);
        }

        // resolved is assigned before this check, so on a type mismatch the out value is set even
        // though a diagnostic is returned.
        if (!rule.Types.Contains(resolved.Type))
        {
            return new(DashboardCatalogIssue.BindingTypeMismatch, path, binding.Slot);
        }

        return null;
    }

    /// <summary>
    /// Checks a setting's JSON value against its declared type. An Integer value must be a JSON
    /// number that fits in Int64, so 42 passes while "42" and 3.5 fail. A Reference must fit in
    /// Int32 and must not be 0. Every type without its own arm, such as Date and DateTime, must be
    /// a string accepted by IsInvariantTemporal for that type.
    /// </summary>
    private static bool MatchesType(JsonElement value, LegacyFieldType type) => type switch
    {
        LegacyFieldType.Text => value.ValueKind == JsonValueKind.String,
        LegacyFieldType.Integer => value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out _),
        LegacyFieldType.Boolean => value.ValueKind is JsonValueKind.True or
            JsonValueKind.False,
        // On the wire exact decimal text, not a JSON number.
        LegacyFieldType.Decimal => value.ValueKind == JsonValueKind.String &&
            NativeReadPayload.IsInvariantDecimal(value.GetString().AsSpan()),
        LegacyFieldType.Reference => value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out int target) && target != 0,
        _ => value.ValueKind == JsonValueKind.String &&
            NativeReadPayload.IsInvariantTemporal(type, value.GetString())
    };

    /// <summary>
    /// Builds JSON-pointer-style paths. For example, "/panels" with index 3 gives "/panels/3".
    /// Invariant formatting keeps the index text the same in every culture.
    /// </summary>
    private static string Item(string path, int index) =>
        path + "/" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Pairs a palette schema with ordinal lookups of its properties, formatting rules and binding
    /// slots. This avoids searching arrays during element resolution.
    /// </summary>
    private sealed record PaletteEntry(DashboardElementSchema Schema,
        Dictionary<string, DashboardSettingSchema> Properties,
        Dictionary<string, DashboardSettingSchema> Formatting,
        Dictionary<string, DashboardBindingSchema> Bindings);
}
