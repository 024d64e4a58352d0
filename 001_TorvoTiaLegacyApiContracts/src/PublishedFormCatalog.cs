/*
 * Holds an immutable catalog of published form schemas as one canonical JSON document. Import and
 * Load build it only after validating a snapshot against a published model. Publish never mutates
 * an instance and returns a new catalog instead. LoadCore checks each form through CheckForm,
 * CheckComponents, CheckComponent and CheckCycles, keeps forms that raised no diagnostic, orders
 * their components depth-first and sorts forms by id before capturing the JSON. Readers such as
 * ReadForm, ReadComponentTree, FindByFolder, FindByMenu and DescribeAttributeUsage look a form up
 * by id plus exact revision and deserialize it from that document. Each instance gets a random
 * CatalogRevision, so a draft can be published only against the instance it was based on, and
 * PublishCurrent swaps a shared reference with compare-and-exchange.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed class PublishedFormCatalog
{
    /// <summary>
    /// Canonical JSON root; its "forms" array is the source for every read, export and replacement
    /// in this class.
    /// </summary>
    private readonly JsonElement document;
    /// <summary>
    /// Index from form id (ordinal) to the stored revision and JSON node, built once in the
    /// constructor; FindForm returns a node only when the caller's revision equals the stored one.
    /// </summary>
    private readonly Dictionary<string, (string Revision, JsonElement Form)> forms;
    private readonly SavedFilterPublication publication;
    private readonly PublishedModelCompatibilityAnalyzer.ModelIndex model;

    /// <summary>
    /// Random 32-hex-digit value per instance ("N" format has no hyphens); because Publish builds a
    /// new instance, every successful publish yields a new revision and drafts based on the old
    /// instance stop matching.
    /// </summary>
    public string CatalogRevision { get; } = Guid.NewGuid().ToString("N");

    private PublishedFormCatalog(
        SavedFilterPublication publication,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        JsonElement document,
        InstalledFormComponentRegistry componentRegistry,
        FormDraftEditIssue? registryIssue)
    {
        this.publication = publication;
        this.model = model;
        this.document = document;
        ComponentRegistry = componentRegistry;
        RegistryIssue = registryIssue;
        // ToDictionary throws ArgumentException when two forms share an id; both Publish and
        // LoadCore catch that exception type and report it as InvalidJson.
        forms = document.GetProperty("forms").EnumerateArray().ToDictionary(
            form => form.GetProperty("id").GetString()!,
            form => (form.GetProperty("revision").GetString()!, form),
            StringComparer.Ordinal);
    }

    public string ModelRevision => publication.Model.ModelRevision;
    internal InstalledFormComponentRegistry ComponentRegistry { get; }
    internal FormDraftEditIssue? RegistryIssue { get; }

    /// <summary>
    /// Looks the attribute up in the model index the catalog was loaded with; an attribute absent
    /// from that index gives null.
    /// </summary>
    internal ClassField? FindField(PublishedAttributeId attribute) =>
        model.Fields.GetValueOrDefault(attribute);

    public JsonElement Export() => document;

    /// <summary>
    /// Deserializes afresh on each call, so every caller gets its own schema object; an unknown id
    /// or a stale revision gives null.
    /// </summary>
    public PublishedFormSchema? ReadForm(string formId, string formRevision) =>
        FindForm(formId, formRevision) is { } node
            ? JsonSerializer.Deserialize<PublishedFormSchema>(node, JsonFormat)
            : null;

    /// <summary>
    /// Rebuilds the container hierarchy from the flat component list of one form revision,
    /// returning null when that revision isn't in the catalog.
    /// </summary>
    public PublishedFormComponentTree? ReadComponentTree(string formId, string formRevision)
    {
        var form = ReadForm(formId, formRevision);
        if (form is null)
        {
            return null;
        }
        var roots = new List<PublishedFormComponentNode>();
        // A container's child list is registered under its id when the container is visited, so
        // this single pass expects each parent to come before its children, as the depth-first
        // order from OrderComponents gives; a child whose parent was not yet seen finds no list in
        // childBuilders.
        var childBuilders = new Dictionary<string, List<PublishedFormComponentNode>>(StringComparer.Ordinal);
        foreach (var component in form.Components)
        {
            // Non-containers share an empty child array; containers get a read-only view over a
            // list that keeps filling as later components are visited.
            IReadOnlyList<PublishedFormComponentNode> children = Array.Empty<PublishedFormComponentNode>();
            if (component.IsContainer)
            {
                var childList = new List<PublishedFormComponentNode>();
                childBuilders.Add(component.Id, childList);
                children = childList.AsReadOnly();
            }
            (component.ParentId is null ? roots : childBuilders[component.ParentId])
                .Add(new PublishedFormComponentNode(component, children));
        }
        return new PublishedFormComponentTree(form.Id, form.Revision, roots.AsReadOnly());
    }

    /// <summary>
    /// A blank or null folder id matches nothing; otherwise each result is one form together with
    /// only its placements in that folder.
    /// </summary>
    public IReadOnlyList<PublishedFormDiscoveryEntry> FindByFolder(string folderId) =>
        string.IsNullOrWhiteSpace(folderId)
            ? Array.Empty<PublishedFormDiscoveryEntry>()
            : FindByPlacement(placement =>
                placement.GetProperty("folderId").GetString() == folderId);

    /// <summary>
    /// A null menuItemId matches every item of the menu, while a non-null blank one returns
    /// nothing; each result is one form with just its matching placements.
    /// </summary>
    public IReadOnlyList<PublishedFormDiscoveryEntry> FindByMenu(string menuId, string? menuItemId = null) =>
        string.IsNullOrWhiteSpace(menuId) || Blank(menuItemId)
            ? Array.Empty<PublishedFormDiscoveryEntry>()
            : FindByPlacement(placement =>
                placement.GetProperty("menuId").GetString() == menuId &&
                (menuItemId is null || placement.GetProperty("menuItemId").GetString() == menuItemId));

    /// <summary>
    /// Resolves a menu item to exactly one form. FindByMenu yields one entry per form, so several
    /// placements of the same form on this item still count as one match, while two different forms
    /// give AmbiguousTarget.
    /// </summary>
    public PublishedFormMenuResolution ResolveMenuItem(string menuId, string menuItemId)
    {
        if (string.IsNullOrWhiteSpace(menuId) || string.IsNullOrWhiteSpace(menuItemId))
        {
            return new PublishedFormMenuResolution(
                null,
                PublishedFormMenuResolutionIssue.InvalidSelection);
        }
        var matches = FindByMenu(menuId, menuItemId);
        if (matches.Count == 0)
        {
            return new PublishedFormMenuResolution(
                null,
                PublishedFormMenuResolutionIssue.TargetNotFound);
        }
        if (matches.Count > 1)
        {
            return new PublishedFormMenuResolution(
                null,
                PublishedFormMenuResolutionIssue.AmbiguousTarget);
        }
        var entry = matches[0];
        return new PublishedFormMenuResolution(ReadForm(entry.FormId, entry.FormRevision), null);
    }

    /// <summary>
    /// Lists forms whose placements are JSON null or an empty array, each with an empty placement
    /// list; the property pattern on the JsonElement struct always matches, so the value-kind test
    /// decides.
    /// </summary>
    public IReadOnlyList<PublishedFormDiscoveryEntry> ListUnplacedForms() =>
        Array.AsReadOnly(document.GetProperty("forms").EnumerateArray()
            .Where(form => form.GetProperty("placements") is { } placements
                && (placements.ValueKind == JsonValueKind.Null || placements.GetArrayLength() == 0))
            .Select(form => DiscoveryEntry(form, Array.Empty<PublishedFormPlacement>()))
            .ToArray());

    /// <summary>
    /// Walks every form once and keeps those with at least one placement passing the predicate,
    /// deserializing only the matching placements.
    /// </summary>
    private IReadOnlyList<PublishedFormDiscoveryEntry> FindByPlacement(
        Func<JsonElement, bool> matchesPlacement)
    {
        var results = new List<PublishedFormDiscoveryEntry>();
        foreach (var form in document.GetProperty("forms").EnumerateArray())
        {
            // Forms whose placements value is not an array, such as JSON null, have nothing to
            // match and are skipped.
            if (form.GetProperty("placements") is not { ValueKind: JsonValueKind.Array } placements)
            {
                continue;
            }
            var matched = placements.EnumerateArray().Where(matchesPlacement).Select(placement =>
                JsonSerializer.Deserialize<PublishedFormPlacement>(placement, JsonFormat)!).ToArray();
            if (matched.Length > 0)
            {
                results.Add(DiscoveryEntry(form, Array.AsReadOnly(matched)));
            }
        }
        return results.AsReadOnly();
    }

    /// <summary>
    /// Reads id and revision straight from the form node, so discovery does not deserialize the
    /// whole schema.
    /// </summary>
    private static PublishedFormDiscoveryEntry DiscoveryEntry(
        JsonElement form,
        IReadOnlyList<PublishedFormPlacement> placements) =>
        new(
            form.GetProperty("id").GetString()!,
            form.GetProperty("revision").GetString()!,
            placements);

    /// <summary>
    /// The null check comes first because Dictionary.TryGetValue throws on a null key; a known id
    /// with another revision also yields null.
    /// </summary>
    internal JsonElement? FindForm(string formId, string formRevision) =>
        formId is not null &&
        forms.TryGetValue(formId, out var entry) &&
        entry.Revision == formRevision
            ? entry.Form
            : null;

    /// <summary>
    /// Publishes a draft as a new catalog instance. It checks the catalog revision, then the draft
    /// revision, then validates the schema, and only then rebuilds the document; each failure
    /// returns a result without a catalog.
    /// </summary>
    public FormDraftPublishResult Publish(
        PublishedFormDraft draft,
        string expectedCatalogRevision,
        string expectedDraftRevision)
    {
        // Both the caller's expected revision and the revision the draft was based on must equal
        // this instance's revision; otherwise the draft was made against a different catalog
        // instance.
        if (expectedCatalogRevision != CatalogRevision ||
            draft.BaseCatalogRevision != CatalogRevision)
        {
            return new FormDraftPublishResult(
                null,
                null,
                FormDraftPublishIssue.BaseRevisionMismatch);
        }
        if (expectedDraftRevision != draft.DraftRevision)
        {
            return new FormDraftPublishResult(
                null,
                null,
                FormDraftPublishIssue.DraftRevisionMismatch);
        }
        // The form is stamped with a fresh revision before validation, so the published form never
        // reuses the draft's revision.
        var form = draft.ReadSchema() with { Revision = Guid.NewGuid().ToString("N") };
        var diagnostics = new List<PublishedFormDiagnostic>();
        // Runs the same per-form checks as loading, against this catalog's model index.
        CheckDraftSchema(form, diagnostics);
        if (diagnostics.Count > 0)
        {
            return new FormDraftPublishResult(
                null,
                null,
                FormDraftPublishIssue.ValidationFailed)
            { Diagnostics = diagnostics.AsReadOnly() };
        }
        // Rewriting the document or indexing it in the new constructor can throw JsonException,
        // InvalidOperationException or ArgumentException (for example duplicate form ids in
        // ToDictionary); each becomes a single InvalidJson diagnostic naming the form.
        try
        {
            // The new instance shares this catalog's publication, model index and registry and
            // receives a new CatalogRevision; this instance stays as it was.
            return new FormDraftPublishResult(
                new PublishedFormCatalog(
                    publication,
                    model,
                    ReplaceForm(form),
                    ComponentRegistry,
                    RegistryIssue),
                form.Revision,
                null);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        {
            return new FormDraftPublishResult(
                null,
                null,
                FormDraftPublishIssue.ValidationFailed)
            {
                Diagnostics = new[]
                {
                    new PublishedFormDiagnostic(
                        PublishedFormIssue.InvalidJson,
                        form.Id,
                        ComponentId: null,
                        Subject: null,
                        ClassId: null,
                        AttributeId: null)
                }
            };
        }
    }

    /// <summary>
    /// Publishes against a catalog reference shared by several callers, installing the result only
    /// if nobody replaced the reference in the meantime.
    /// </summary>
    public static FormDraftPublishResult PublishCurrent(
        ref PublishedFormCatalog currentCatalog,
        PublishedFormDraft draft,
        string expectedCatalogRevision,
        string expectedDraftRevision)
    {
        // Reads the shared reference once, so publishing and the later compare-and-exchange work
        // on the same observed catalog.
        var observed = Volatile.Read(ref currentCatalog);
        var result = observed.Publish(draft, expectedCatalogRevision, expectedDraftRevision);
        if (result.Catalog is not { } replacement)
        {
            return result;
        }
        // Installs the replacement only if the reference still points at the observed catalog; if
        // another publish won in between, the replacement is discarded and the caller gets
        // BaseRevisionMismatch, because its draft is now based on an outdated catalog.
        return ReferenceEquals(
            Interlocked.CompareExchange(ref currentCatalog, replacement, observed),
            observed)
            ? result
            : new FormDraftPublishResult(
                null,
                null,
                FormDraftPublishIssue.BaseRevisionMismatch);
    }

    /// <summary>
    /// Appends to the caller's list and checks only this one form, so duplicate form ids and
    /// component ordering, handled in LoadCore, are not part of it.
    /// </summary>
    internal void CheckDraftSchema(
        PublishedFormSchema form,
        List<PublishedFormDiagnostic> diagnostics) =>
        CheckForm(form, form.Id, model, diagnostics);

    /// <summary>
    /// Streams the document into a new buffer, copying each top-level property unchanged and,
    /// inside "forms", writing the serialized schema in place of the item whose id equals form.Id.
    /// Form order and the other properties keep their original order.
    /// </summary>
    private JsonElement ReplaceForm(PublishedFormSchema form)
    {
        var output = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            foreach (var property in document.EnumerateObject())
            {
                if (!property.NameEquals("forms"))
                {
                    property.WriteTo(writer);
                    continue;
                }
                writer.WriteStartArray("forms");
                foreach (var item in property.Value.EnumerateArray())
                {
                    if (item.GetProperty("id").ValueEquals(form.Id))
                    {
                        JsonSerializer.Serialize(writer, form, JsonFormat);
                    }
                    else
                    {
                        item.WriteTo(writer);
                    }
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        // Re-parsing with duplicate properties disallowed makes any duplicate raise JsonException;
        // the root is cloned because the parsed document is disposed when this method returns.
        using var parsed = JsonDocument.Parse(output.WrittenMemory, new JsonDocumentOptions
        {
            AllowDuplicateProperties = false
        });
        return parsed.RootElement.Clone();
    }

    /// <summary>
    /// Hands this catalog's publication and model index to SavedFilter.CaptureTemplate, together
    /// with an empty field-type map and false.
    /// </summary>
    internal SavedFilterCapture CaptureInitialFilter(int classId, QueryCondition condition) =>
        SavedFilter.CaptureTemplate(
            publication,
            classId,
            condition,
            ImmutableDictionary<string, LegacyFieldType>.Empty,
            false,
            model);

    /// <summary>
    /// Lists the distinct class/attribute pairs bound by one form revision, or null when that
    /// revision isn't published or has no components.
    /// </summary>
    public PublishedArtifactDependencies? DescribeAttributeUsage(
        string formId,
        string formRevision)
    {
        var form = ReadForm(formId, formRevision);
        if (form?.Components is not { } components)
        {
            return null;
        }
        // OfType drops null bindings and bindings without an attribute are skipped; for bindings
        // (5,2), (3,7), (5,2) the result is (3,7), (5,2), ordered by class and then attribute.
        var attributes = components.SelectMany(component => component.Bindings ?? Array.Empty<PublishedFormBinding>())
            .OfType<PublishedFormBinding>()
            .Where(binding => binding.AttributeId.HasValue)
            .Select(binding => new PublishedAttributeId(binding.ClassId, binding.AttributeId!.Value))
            .Distinct()
            .OrderBy(attribute => attribute.ClassId)
            .ThenBy(attribute => attribute.AttributeId)
            .ToArray();
        return new PublishedArtifactDependencies(
            new PublishedArtifactId(PublishedArtifactKind.Form, formId),
            IsComplete: true,
            Attributes: Array.AsReadOnly(attributes),
            Artifacts: Array.Empty<PublishedArtifactId>());
    }

    public PublishedSessionFieldValidation ValidateSessionFields(
        PublishedFormSessionRevision revision,
        SavedFilterPublication current,
        PublishedSessionFieldIntent intent)
    {
        // Checks run in a fixed order: a missing revision first, then the model pin through
        // CheckOpeningPin, then whether the pinned form revision is still in this catalog. Field
        // validation runs only after all three pass.
        if (revision is null)
        {
            return PublishedSessionFields.Reject(
                PublishedSessionFieldIssue.OpeningPinMissing,
                "/revision",
                requiresRefresh: true);
        }
        var opening = CheckOpeningPin(revision);
        if (opening is not null)
        {
            return opening;
        }
        // A blank form id is reported like an unpublished revision instead of being looked up.
        var context = string.IsNullOrWhiteSpace(revision.FormId)
            ? null
            : DescribeAttributeUsage(revision.FormId, revision.FormRevision);
        if (context is null)
        {
            return PublishedSessionFields.Reject(
                PublishedSessionFieldIssue.OpeningArtifactNotPublished,
                "/revision/formRevision",
                requiresRefresh: true);
        }
        return PublishedSessionFields.Validate(
            model,
            revision.ModelContext,
            context.Attributes,
            current,
            intent,
            readOnly: false);
    }

    /// <summary>
    /// ValidateSessionFields returns a non-null result as the rejection and treats null as passing
    /// the pin check.
    /// </summary>
    internal PublishedSessionFieldValidation? CheckOpeningPin(PublishedFormSessionRevision revision) =>
        PublishedSessionFields.CheckOpening(
            publication,
            revision.ModelContext,
            revision.ModelRevision);

    /// <summary>
    /// Only JsonException from deserialization becomes an InvalidJson load result; the input "null"
    /// deserializes to a null snapshot, which LoadCore reports as CatalogMissing.
    /// </summary>
    public static PublishedFormCatalogLoad Import(
        PublishedModelRevision model,
        string json)
    {
        PublishedFormCatalogSnapshot snapshot;
        try
        {
            snapshot = JsonSerializer.Deserialize<PublishedFormCatalogSnapshot>(json, JsonFormat);
        }
        catch (JsonException)
        {
            return new PublishedFormCatalogLoad(
                null,
                new[]
                {
                    new PublishedFormDiagnostic(
                        PublishedFormIssue.InvalidJson,
                        null,
                        null,
                        null,
                        null,
                        null)
                },
                Array.Empty<PublishedModelCompatibilityIssue>());
        }
        return Load(model, snapshot);
    }

    /// <summary>
    /// Loads without model context, adapter or registry, so registry loading is skipped and the
    /// catalog has no component registry.
    /// </summary>
    public static PublishedFormCatalogLoad Load(
        PublishedModelRevision model,
        PublishedFormCatalogSnapshot snapshot)
    {
        return LoadCore(model, snapshot, null, null, null);
    }

    /// <summary>
    /// Passes the publication's model and model context; a null publication passes null for both.
    /// </summary>
    public static PublishedFormCatalogLoad Load(
        SavedFilterPublication publication,
        PublishedFormCatalogSnapshot snapshot,
        AdapterDescriptor adapter,
        InstalledFormComponentRegistrySnapshot registry)
    {
        return LoadCore(
            publication?.Model,
            snapshot,
            publication?.ModelContext,
            adapter,
            registry);
    }

    /// <summary>
    /// Collects every diagnostic instead of stopping at the first one and builds a catalog only
    /// when none were found; the result carries the de-duplicated, sorted diagnostics and model
    /// issues either way.
    /// </summary>
    private static PublishedFormCatalogLoad LoadCore(
        PublishedModelRevision model,
        PublishedFormCatalogSnapshot snapshot,
        string modelContext,
        AdapterDescriptor adapter,
        InstalledFormComponentRegistrySnapshot registry)
    {
        if (snapshot is null)
        {
            return new PublishedFormCatalogLoad(
                null,
                new[]
                {
                    new PublishedFormDiagnostic(
                        PublishedFormIssue.CatalogMissing,
                        null,
                        null,
                        null,
                        null,
                        null)
                },
                Array.Empty<PublishedModelCompatibilityIssue>());
        }
        var diagnostics = new List<PublishedFormDiagnostic>();
        var modelIssues = new List<PublishedModelCompatibilityIssue>();
        // With a model context present, the model is rebuilt so each class's References become new
        // arrays made by ToArray; null classes and null References stay null.
        if (!string.IsNullOrWhiteSpace(modelContext) && model is not null)
        {
            model = model with
            {
                Classes = model.Classes?.Select(item => item is null
                    ? item
                    : item with
                    {
                        References = item.References?.ToArray()
                    }).ToArray()
            };
        }
        var loadedModelRevision = model?.ModelRevision;
        // Model problems go to modelIssues; a null index is additionally reported as a form
        // diagnostic and leaves the form checks without a model.
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(
            model,
            PublishedModelEvidenceSource.CurrentModel,
            modelIssues);
        if (index is null)
        {
            diagnostics.Add(new PublishedFormDiagnostic(
                PublishedFormIssue.ModelEvidenceMissingOrInvalid,
                null,
                null,
                null,
                null,
                null));
        }
        if (snapshot.SchemaVersion != PublishedFormCatalogSnapshot.CurrentSchemaVersion)
        {
            diagnostics.Add(new PublishedFormDiagnostic(
                PublishedFormIssue.UnsupportedSchemaVersion,
                null,
                null,
                null,
                null,
                null));
        }
        // A missing snapshot model revision is always reported, but a mismatch only when the
        // loaded model has a revision to compare against.
        if (string.IsNullOrWhiteSpace(snapshot.ModelRevision))
        {
            diagnostics.Add(new PublishedFormDiagnostic(
                PublishedFormIssue.ModelRevisionMissing,
                null,
                null,
                null,
                null,
                null));
        }
        else if (!string.IsNullOrWhiteSpace(loadedModelRevision) &&
                 snapshot.ModelRevision != loadedModelRevision)
        {
            diagnostics.Add(new PublishedFormDiagnostic(
                PublishedFormIssue.ModelRevisionMismatch,
                null,
                null,
                null,
                null,
                null));
            // Dropping the index makes the following form checks skip model lookups: CheckClass
            // then rejects only class id 0 and ResolveBindingTarget returns no field type. A
            // mismatched model therefore adds no class or attribute diagnostics on top of the
            // mismatch.
            index = null;
        }
        var forms = new List<PublishedFormSchema>();
        var seenForms = new HashSet<string>(StringComparer.Ordinal);
        // A null forms list is reported, and the loop below then runs over an empty array.
        if (snapshot.Forms is null)
        {
            diagnostics.Add(new PublishedFormDiagnostic(
                PublishedFormIssue.FormsMissing,
                null,
                null,
                null,
                null,
                null));
        }
        foreach (var form in snapshot.Forms ?? Array.Empty<PublishedFormSchema>())
        {
            // A form without an id can't be tracked for duplicates or named in diagnostics, so it
            // gets one diagnostic and no further checks.
            if (form is null || string.IsNullOrWhiteSpace(form.Id))
            {
                diagnostics.Add(new PublishedFormDiagnostic(
                    PublishedFormIssue.FormIdMissing,
                    null,
                    null,
                    null,
                    null,
                    null));
                continue;
            }
            // The count is taken before the duplicate check, so a repeated id also keeps that copy
            // out of forms.
            var startCount = diagnostics.Count;
            if (!seenForms.Add(form.Id))
            {
                diagnostics.Add(new PublishedFormDiagnostic(
                    PublishedFormIssue.DuplicateFormId,
                    form.Id,
                    null,
                    null,
                    null,
                    null));
            }
            CheckForm(form, form.Id, index, diagnostics);
            // Only forms that added no diagnostic are kept. Their components are non-null, have
            // unique ids, existing parents and no cycles, which OrderComponents needs to reach
            // every component.
            if (diagnostics.Count == startCount)
            {
                forms.Add(form with
                {
                    Components = OrderComponents(form.Components!)
                });
            }
        }
        var registryIssue = default(FormDraftEditIssue?);
        PublishedFormCatalog catalog = null;
        // Any diagnostic from any form or from the snapshot itself means no catalog is built.
        if (diagnostics.Count == 0)
        {
            try
            {
                // Sorting forms by ordinal id makes the captured JSON independent of the order the
                // snapshot listed them in.
                var canonical = snapshot with
                {
                    Forms = forms.OrderBy(form => form.Id, StringComparer.Ordinal).ToArray()
                };
                var loadedRegistry = registry is null
                    ? null
                    : InstalledFormComponentRegistry.Load(
                        registry,
                        modelContext,
                        snapshot.ModelRevision,
                        adapter,
                        index);
                // A registry that was supplied but could not be loaded does not block the catalog;
                // RegistryIssue records RegistryEvidenceUnsupported and ComponentRegistry stays
                // null.
                registryIssue = registry is not null && loadedRegistry is null
                    ? FormDraftEditIssue.RegistryEvidenceUnsupported
                    : null;
                // The publication is rebuilt from the model context and the possibly rebuilt
                // model, so for the model-only Load overload its context is null.
                catalog = new PublishedFormCatalog(
                    new SavedFilterPublication(modelContext, model),
                    index,
                    CaptureJson(canonical),
                    loadedRegistry,
                    registryIssue);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
            {
                diagnostics.Add(new PublishedFormDiagnostic(
                    PublishedFormIssue.InvalidJson,
                    null,
                    null,
                    null,
                    null,
                    null));
            }
        }
        // Distinct removes repeated diagnostics, and the multi-key ordinal sort makes the output
        // order independent of the order the checks ran in.
        return new PublishedFormCatalogLoad(
            catalog,
            Array.AsReadOnly(diagnostics.Distinct().OrderBy(issue => issue.Issue)
                .ThenBy(issue => issue.FormId, StringComparer.Ordinal)
                .ThenBy(issue => issue.ComponentId, StringComparer.Ordinal)
                .ThenBy(issue => issue.Subject, StringComparer.Ordinal)
                .ThenBy(issue => issue.ClassId)
                .ThenBy(issue => issue.AttributeId).ToArray()),
            Array.AsReadOnly(modelIssues.Distinct().OrderBy(issue => issue.Code)
                .ThenBy(issue => issue.ClassId)
                .ThenBy(issue => issue.AttributeId).ToArray()));
    }

    /// <summary>
    /// Serializes with JsonFormat and re-parses with duplicate properties disallowed, so both steps
    /// follow the same naming rules; the clone outlives the disposed document.
    /// </summary>
    internal static JsonElement CaptureJson<T>(T value)
    {
        using var document = JsonDocument.Parse(
            JsonSerializer.SerializeToUtf8Bytes(value, JsonFormat),
            new JsonDocumentOptions { AllowDuplicateProperties = false });
        return document.RootElement.Clone();
    }

    /// <summary>
    /// True only for a non-null string that is empty or whitespace, so null means absent and is
    /// allowed while a present blank value is rejected: Blank(null) is false, Blank(" ") is true.
    /// </summary>
    private static bool Blank(string value) =>
        value is not null && string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Appends every problem of one form instead of stopping at the first; the id parameter names
    /// the form in each diagnostic.
    /// </summary>
    private static void CheckForm(
        PublishedFormSchema form,
        string id,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        List<PublishedFormDiagnostic> diagnostics)
    {
        if (string.IsNullOrWhiteSpace(form.Revision))
        {
            diagnostics.Add(new(PublishedFormIssue.FormRevisionMissing, id, null, null, null, null));
        }
        // A placement needs a folder, a menu or both; any value present must not be blank, and a
        // menu item requires a menu. For example, folder "f" alone passes, but item "i" without a
        // menu fails.
        foreach (var placement in form.Placements ?? Array.Empty<PublishedFormPlacement>())
        {
            if (placement is null ||
                (placement.FolderId is null && placement.MenuId is null) ||
                Blank(placement.FolderId) ||
                Blank(placement.MenuId) ||
                Blank(placement.MenuItemId) ||
                (placement.MenuItemId is not null && placement.MenuId is null))
            {
                diagnostics.Add(new(PublishedFormIssue.InvalidPlacement, id, null, null, null, null));
            }
        }
        // The form-level class is optional; when set, it gets the same zero and published-class
        // checks as binding classes.
        if (form.ClassId is { } formClass &&
            CheckClass(id, null, null, formClass, null, model) is { } diagnostic)
        {
            diagnostics.Add(diagnostic);
        }
        // Without a component list there is nothing to check structurally, so the form stops here
        // after one diagnostic.
        if (form.Components is not { } components)
        {
            diagnostics.Add(new(PublishedFormIssue.ComponentsMissing, id, null, null, null, null));
            return;
        }
        CheckComponents(id, components, model, diagnostics);
    }

    /// <summary>
    /// Checks ids, each component's own content, parent links and cycles for one form's component
    /// list.
    /// </summary>
    private static void CheckComponents(
        string formId,
        IReadOnlyList<PublishedFormComponent> components,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        List<PublishedFormDiagnostic> diagnostics)
    {
        var byId = new Dictionary<string, PublishedFormComponent>(StringComparer.Ordinal);
        var duplicateIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var component in components)
        {
            if (component is null || string.IsNullOrWhiteSpace(component.Id))
            {
                diagnostics.Add(new(
                    PublishedFormIssue.ComponentIdMissing,
                    formId,
                    null,
                    null,
                    null,
                    null));
                continue;
            }
            // The first component with an id stays in byId; later copies are only reported.
            if (!byId.TryAdd(component.Id, component))
            {
                duplicateIds.Add(component.Id);
                diagnostics.Add(new(
                    PublishedFormIssue.DuplicateComponentId,
                    formId,
                    component.Id,
                    null,
                    null,
                    null));
            }
            // Every component with an id is checked individually, duplicates included, so their
            // own problems are reported too.
            CheckComponent(formId, component.Id, component, model, diagnostics);
        }
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (id, component) in byId)
        {
            // A duplicated id is skipped entirely, because the code can't tell which copy's parent
            // link applies.
            if (duplicateIds.Contains(id))
            {
                continue;
            }
            if (component.ParentId is not { } parent)
            {
                continue;
            }
            if (!byId.TryGetValue(parent, out var target))
            {
                diagnostics.Add(new(
                    PublishedFormIssue.ParentMissing,
                    formId,
                    id,
                    parent,
                    null,
                    null));
                continue;
            }
            if (duplicateIds.Contains(parent))
            {
                diagnostics.Add(new(
                    PublishedFormIssue.ParentAmbiguous,
                    formId,
                    id,
                    parent,
                    null,
                    null));
                continue;
            }
            // A non-container parent is reported but still recorded in parents, so cycle detection
            // also covers this link.
            if (!target.IsContainer)
            {
                diagnostics.Add(new(
                    PublishedFormIssue.ParentNotContainer,
                    formId,
                    id,
                    parent,
                    null,
                    null));
            }
            parents.Add(id, parent);
        }
        CheckCycles(formId, parents, diagnostics);
    }

    /// <summary>
    /// Validates one component's kind, order, properties and bindings, resolving each binding
    /// against the model when one is present.
    /// </summary>
    internal static void CheckComponent(
        string formId,
        string id,
        PublishedFormComponent component,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        List<PublishedFormDiagnostic> diagnostics)
    {
        if (string.IsNullOrWhiteSpace(component.Kind))
        {
            diagnostics.Add(new(
                PublishedFormIssue.ComponentKindMissing,
                formId,
                id,
                null,
                null,
                null));
        }
        if (component.Order is null)
        {
            diagnostics.Add(new(
                PublishedFormIssue.ComponentOrderMissing,
                formId,
                id,
                null,
                null,
                null));
        }
        // A property name must be unique within a component; invalid properties are not added to
        // names, so they cause no duplicate report.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in component.Properties ?? Array.Empty<PublishedFormProperty>())
        {
            if (property is null ||
                string.IsNullOrWhiteSpace(property.Name) ||
                string.IsNullOrWhiteSpace(property.Type) ||
                !HasJsonValue(property.Value))
            {
                diagnostics.Add(new(
                    PublishedFormIssue.InvalidProperty,
                    formId,
                    id,
                    property?.Name,
                    null,
                    null));
            }
            else if (!names.Add(property.Name))
            {
                diagnostics.Add(new(
                    PublishedFormIssue.DuplicateProperty,
                    formId,
                    id,
                    property.Name,
                    null,
                    null));
            }
        }
        // Each slot may be bound once per component; a repeated slot is reported and still
        // resolved.
        var slots = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in component.Bindings ?? Array.Empty<PublishedFormBinding>())
        {
            if (binding is null || string.IsNullOrWhiteSpace(binding.Slot))
            {
                diagnostics.Add(new(
                    PublishedFormIssue.InvalidBinding,
                    formId,
                    id,
                    binding?.Slot,
                    null,
                    null));
                continue;
            }
            if (!slots.Add(binding.Slot))
            {
                diagnostics.Add(new(
                    PublishedFormIssue.AmbiguousBinding,
                    formId,
                    id,
                    binding.Slot,
                    null,
                    null));
            }
            // AttributeId and FieldType must be given together or not at all, and FieldType must
            // be a named member of its enum; an attribute with no declared type is an
            // InvalidBinding and is not resolved further.
            if ((binding.AttributeId.HasValue != binding.FieldType.HasValue) ||
                (binding.FieldType is { } bindingType && !Enum.IsDefined(bindingType)))
            {
                diagnostics.Add(new(
                    PublishedFormIssue.InvalidBinding,
                    formId,
                    id,
                    binding.Slot,
                    binding.ClassId,
                    binding.AttributeId));
                continue;
            }
            var bindingDiagnostic = ResolveBindingTarget(
                formId,
                id,
                binding.Slot,
                binding.ClassId,
                binding.AttributeId,
                model,
                out var fieldType);
            if (bindingDiagnostic is not null)
            {
                diagnostics.Add(bindingDiagnostic);
            }
            else if (fieldType is { } type && type != binding.FieldType)
            {
                diagnostics.Add(new(
                    PublishedFormIssue.BindingTypeMismatch,
                    formId,
                    id,
                    binding.Slot,
                    binding.ClassId,
                    binding.AttributeId));
            }
        }
    }

    /// <summary>
    /// Validates a binding target and, when a model and attribute are present, returns the model
    /// field's type through fieldType, which stays null in every other case.
    /// </summary>
    internal static PublishedFormDiagnostic? ResolveBindingTarget(
        string formId,
        string componentId,
        string slot,
        int classId,
        int? attributeId,
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        out LegacyFieldType? fieldType)
    {
        fieldType = null;
        // Attribute id 0 is rejected before the class is looked at; a null attribute is allowed
        // and binds the class only.
        if (attributeId == 0)
        {
            return new PublishedFormDiagnostic(
                PublishedFormIssue.InvalidBinding,
                formId,
                componentId,
                slot,
                classId,
                attributeId);
        }
        if (CheckClass(formId, componentId, slot, classId, attributeId, model) is { } diagnostic)
        {
            return diagnostic;
        }
        // Without a model or an attribute, passing the class checks is all that can be verified.
        if (model is null || attributeId is null)
        {
            return null;
        }
        if (!model.Fields.TryGetValue(new PublishedAttributeId(classId, attributeId.Value), out var field))
        {
            return new PublishedFormDiagnostic(
                PublishedFormIssue.AttributeNotPublished,
                formId,
                componentId,
                slot,
                classId,
                attributeId);
        }
        fieldType = field.Type;
        return null;
    }

    /// <summary>
    /// A default JsonElement has ValueKind Undefined and counts as no value; an element whose
    /// backing document was disposed throws ObjectDisposedException and is treated the same way.
    /// </summary>
    private static bool HasJsonValue(JsonElement value)
    {
        try
        {
            return value.ValueKind != JsonValueKind.Undefined;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Class id 0 is always invalid; any other id is checked against the model's classes only when
    /// a model index is available, and passes unchecked otherwise.
    /// </summary>
    private static PublishedFormDiagnostic? CheckClass(
        string formId,
        string id,
        string slot,
        int classId,
        int? attributeId,
        PublishedModelCompatibilityAnalyzer.ModelIndex model) => classId == 0
        ? new PublishedFormDiagnostic(
            PublishedFormIssue.InvalidClassReference,
            formId,
            id,
            slot,
            classId,
            attributeId)
        : model is not null && !model.Classes.ContainsKey(classId)
            ? new PublishedFormDiagnostic(
                PublishedFormIssue.ClassNotPublished,
                formId,
                id,
                slot,
                classId,
                attributeId)
            : null;

    /// <summary>
    /// Finds components whose parent links form a cycle, reporting each cycle member once with its
    /// parent. For parents a to b, b to c, c to b: the walk from a stacks a, b, c, meets b again at
    /// stack index 1, and reports b and c; a leads into the cycle but isn't reported.
    /// </summary>
    private static void CheckCycles(
        string formId,
        Dictionary<string, string> parents,
        List<PublishedFormDiagnostic> diagnostics)
    {
        // safe holds ids whose chains were already walked; index maps ids on the current walk to
        // their stack position.
        var safe = new HashSet<string>(StringComparer.Ordinal);
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        var stack = new List<string>();
        foreach (var start in parents.Keys)
        {
            var current = start;
            // The walk stops at a root (null parent), at an already walked id, or when TryAdd
            // fails because the id is already on the current walk.
            while (current is not null && !safe.Contains(current) && index.TryAdd(current, stack.Count))
            {
                stack.Add(current);
                current = parents.GetValueOrDefault(current);
            }
            // Only an id still on the current walk marks a cycle; safe ids were removed from index
            // and so never match here.
            if (current is not null && index.TryGetValue(current, out var cycleStart))
            {
                for (var i = cycleStart; i < stack.Count; i++)
                {
                    diagnostics.Add(new(
                        PublishedFormIssue.PlacementCycle,
                        formId,
                        stack[i],
                        parents[stack[i]],
                        null,
                        null));
                }
            }
            // Marking the whole walk safe keeps each id from being walked again, so the total work
            // stays linear in the number of links.
            foreach (var id in stack)
            {
                safe.Add(id);
                index.Remove(id);
            }
            stack.Clear();
        }
    }

    /// <summary>
    /// Returns components in depth-first pre-order, with siblings sorted by Order and then ordinal
    /// Id. Roots A (order 1) and B (order 2) with C under A give A, C, B.
    /// </summary>
    internal static IReadOnlyList<PublishedFormComponent> OrderComponents(
        IEnumerable<PublishedFormComponent> components)
    {
        var children = components.Select(component => component)
            .OrderBy(component => component.Order)
            .ThenBy(component => component.Id, StringComparer.Ordinal)
            .ToLookup(component => component.ParentId, StringComparer.Ordinal);
        // ToLookup accepts null as a key, so children[null] are the roots; they are pushed
        // reversed so the smallest pops first, and a missing key gives an empty sequence.
        var stack = new Stack<PublishedFormComponent>(children[null].Reverse());
        var ordered = new List<PublishedFormComponent>();
        while (stack.TryPop(out var component))
        {
            ordered.Add(component);
            foreach (var child in children[component.Id].Reverse())
            {
                stack.Push(child);
            }
        }
        return ordered;
    }

    /// <summary>
    /// Shared by every serialize and deserialize call here, so property names are camelCase
    /// throughout and duplicate JSON properties make deserialization throw JsonException.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonFormat = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false
    };
}
