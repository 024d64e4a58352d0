/*
 * Holds one published form schema as an immutable JSON snapshot and turns each accepted edit into
 * a new draft instance built from a freshly serialized copy, so every instance keeps its own
 * schema and DraftRevision. Each edit method first compares the caller's expected revision with
 * DraftRevision, works on a deserialized copy from ReadSchema, checks placement, identity or
 * registry rules, and ends in CreateRevision; some no-op edits return the same instance instead.
 * Tree edits index components by id and renumber only the sibling lists they touch, writing those
 * changes back into that index. Export wraps the snapshot with the catalog and model revisions it
 * came from, and Reopen accepts such a document only while those revisions and the form's
 * published metadata still match the catalog, revalidating the editable parts before building a
 * draft.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Opens one exact published schema snapshot for mutation and exports/reopens the resulting owned draft.</summary>
/// <remarks>
/// An instance is copy-on-write and is not thread-safe. A successful edit returns a replacement draft
/// with a new <see cref="DraftRevision" />; older instances and revisions must never be applied again.
/// </remarks>
public sealed class PublishedFormDraft
{
    /// <summary>The only supported draft/export schema version. Future versions are rejected without migration.</summary>
    public const int CurrentExportSchemaVersion = 1;

    /// <summary>
    /// Passed unchanged to every draft derived from this one; it supplies the revisions, form
    /// lookup, component registry and filter validation used by the edits.
    /// </summary>
    private readonly PublishedFormCatalog catalog;
    /// <summary>
    /// The draft's whole form as JSON. It is never mutated: edits work on the copy from ReadSchema
    /// and store a newly serialized element in a new instance.
    /// </summary>
    private readonly JsonElement schema;
    /// <summary>
    /// Catalog options with a nesting limit of 65; Reopen passes the same limit to
    /// JsonDocument.Parse so the raw parse and the typed read accept the same depth.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJsonFormat = new(PublishedFormCatalog.JsonFormat) { MaxDepth = 65 };

    /// <summary>The opaque revision of this exact draft. Every successful edit allocates a distinct value.</summary>
    public string DraftRevision { get; } = Guid.NewGuid().ToString("N");

    /// <summary>The model identifier supplied by the base catalog.</summary>
    public string ModelRevision => catalog.ModelRevision;

    /// <summary>The published catalog revision that must still be current when this export is reopened.</summary>
    public string BaseCatalogRevision => catalog.CatalogRevision;

    /// <summary>
    /// Private so that instances come only from Open, Reopen and CreateRevision; it stores the
    /// arguments without validating them.
    /// </summary>
    private PublishedFormDraft(PublishedFormCatalog catalog, JsonElement schema)
    {
        this.catalog = catalog;
        this.schema = schema;
    }

    /// <summary>Clones one exact still-current published form, or returns <see langword="null" /> when the form identity
    /// and revision are not found in the catalog.</summary>
    public static PublishedFormDraft? Open(PublishedFormCatalog catalog, string formId, string formRevision)
    {
        // A missing form or revision gives null rather than an issue code; the element found
        // becomes the snapshot directly.
        return catalog.FindForm(formId, formRevision) is { } form ? new PublishedFormDraft(catalog, form) : null;
    }

    /// <summary>Creates a copied typed working model without changing the base snapshot.</summary>
    public PublishedFormSchema ReadSchema() => JsonSerializer.Deserialize<PublishedFormSchema>(schema, PublishedFormCatalog.JsonFormat)!;

    /// <summary>Exports this draft with its exact base context. Both the draft document and its copied schema use the catalog format.</summary>
    public JsonElement Export()
    {
        // FormId and BaseFormRevision are read from the snapshot's id and revision properties, and
        // the schema is embedded as is, so Reopen can compare it with the catalog's form of the
        // same id and revision.
        return JsonSerializer.SerializeToElement(
            new ExportDocument(CurrentExportSchemaVersion, BaseCatalogRevision,
                schema.GetProperty("id").GetString()!, schema.GetProperty("revision").GetString()!, ModelRevision, DraftRevision, schema),
            ExportJsonFormat);
    }

    /// <summary>
    /// Reopens an exporter-produced document against the still-current base catalog, or returns the reason it cannot be reopened.
    /// Published form metadata must be unchanged; components, labels and the initial filter are validated again.
    /// </summary>
    public static FormDraftReopenResult Reopen(PublishedFormCatalog catalog, string json)
    {
        // Blanks the three editable parts before capturing, so comparing two captures checks every
        // other published field for equality. Example: a draft that changed only Labels yields
        // equal captures; one that changed ClassId does not.
        static JsonElement ReadPublishedMetadata(PublishedFormSchema form) =>
            PublishedFormCatalog.CaptureJson(form with { Components = null!, Labels = null!, InitialFilter = null });
        // Null input is reported as InvalidJson, like unparsable text, before any parsing.
        if (json is null) return new(null, FormDraftReopenIssue.InvalidJson);
        try
        {
            // Duplicate property names are rejected at parse time, so a repeated key such as two
            // schemaVersion members cannot silently pick one of its values.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = ExportJsonFormat.MaxDepth, AllowDuplicateProperties = false });
            // ExportDocument disallows unknown members and requires SchemaVersion, so an extra or
            // absent field throws and is reported as InvalidJson by the catch below.
            var export = JsonSerializer.Deserialize<ExportDocument>(document.RootElement, ExportJsonFormat);
            // A JSON null document deserializes to null, and a schema that is not an object cannot
            // be a form; both count as invalid JSON.
            if (export is null || export.Schema.ValueKind != JsonValueKind.Object) return new(null, FormDraftReopenIssue.InvalidJson);
            // Only version 1 reopens; any other number, higher or lower, is refused without
            // conversion.
            if (export.SchemaVersion != CurrentExportSchemaVersion) return new(null, FormDraftReopenIssue.UnsupportedSchemaVersion);
            // Both catalog and model revisions must equal the current catalog's, and the exact
            // form id and base revision must still be found; any miss gives BaseRevisionMismatch,
            // so an export taken from an older catalog cannot be reopened.
            if (export.BaseCatalogRevision != catalog.CatalogRevision || export.ModelRevision != catalog.ModelRevision ||
                catalog.FindForm(export.FormId, export.BaseFormRevision) is not { } exactBase) return new(null, FormDraftReopenIssue.BaseRevisionMismatch);
            var form = JsonSerializer.Deserialize<PublishedFormSchema>(export.Schema, PublishedFormCatalog.JsonFormat);
            // The embedded schema must name the same form and revision as the envelope. The draft
            // revision must parse as a 32-digit GUID, be non-zero and equal its own lowercase
            // rendering, so an uppercase copy of a valid value is rejected even though
            // TryParseExact accepts it.
            if (form.Id != export.FormId || form.Revision != export.BaseFormRevision || !Guid.TryParseExact(export.DraftRevision, "N", out var draftGuid) ||
                draftGuid == Guid.Empty || export.DraftRevision != draftGuid.ToString("N")) return new(null, FormDraftReopenIssue.IdentityMismatch);
            // The base form is read again from the catalog so the metadata comparison and the
            // final record use catalog values, not exported ones.
            var original = JsonSerializer.Deserialize<PublishedFormSchema>(exactBase, PublishedFormCatalog.JsonFormat);
            if (!JsonElement.DeepEquals(ReadPublishedMetadata(original), ReadPublishedMetadata(form))) return new(null, FormDraftReopenIssue.IdentityMismatch);
            // Called inside the try, so a caught exception type raised during validation also
            // becomes InvalidJson.
            return ReopenValidated(catalog, original, form);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { return new(null, FormDraftReopenIssue.InvalidJson); }
    }
    /// <summary>
    /// Checks the editable parts of a reopened form in a fixed order and stops at the first
    /// failure, except that catalog schema checks report all their diagnostics at once; on success
    /// it builds a draft from the base form plus the reopened components, labels and filter.
    /// </summary>
    private static FormDraftReopenResult ReopenValidated(PublishedFormCatalog catalog, PublishedFormSchema original, PublishedFormSchema form)
    {
        var diagnostics = new List<PublishedFormDiagnostic>();
        catalog.CheckDraftSchema(form, diagnostics);
        // Any schema diagnostic stops reopening before the registry checks, and the full list is
        // returned.
        if (diagnostics.Count > 0) return new FormDraftReopenResult(null, FormDraftReopenIssue.ValidationFailed) { Diagnostics = diagnostics.AsReadOnly() };
        // Any registry issue the catalog reports is returned as unsupported evidence. Only a
        // null issue means the evidence is missing.
        if (catalog.ComponentRegistry is not { } registry) return new(null, catalog.RegistryIssue is { } issue ? FormDraftReopenIssue.RegistryEvidenceUnsupported : FormDraftReopenIssue.RegistryEvidenceMissing);
        // Maps each base component id to its kind. A reopened component with a known id must keep
        // that kind, while ids absent from the base are treated as additions and only validated.
        var originalKinds = original.Components.ToDictionary(component => component.Id, component => component.Kind, StringComparer.Ordinal);
        FormDraftReopenResult Invalid(PublishedFormDiagnostic diagnostic) => new(null, FormDraftReopenIssue.ValidationFailed) { Diagnostics = [diagnostic] };
        var formId = form.Id;
        // Form labels need registry-token locale keys and well-formed UTF-16 values; a null
        // dictionary is allowed.
        if (!AreValidLabels(form.Labels)) return Invalid(new PublishedFormDiagnostic(PublishedFormIssue.InvalidProperty, formId));
        foreach (var component in form.Components.Select(item => item))
        {
            if (!InstalledFormComponentRegistry.ValidToken(component.Id)) return Invalid(new PublishedFormDiagnostic(PublishedFormIssue.InvalidIdentity, formId, component.Id));
            // A kind change on an existing id is reported as an identity mismatch without a
            // diagnostic, not as a validation failure.
            if (originalKinds.TryGetValue(component.Id, out var originalKind) && originalKind != component.Kind) return new(null, FormDraftReopenIssue.IdentityMismatch);
            if (!AreValidLabels(component.Labels)) return Invalid(new PublishedFormDiagnostic(PublishedFormIssue.InvalidProperty, formId, component.Id));
            if (registry.Find(component.Kind) is not { } definition) return Invalid(new PublishedFormDiagnostic(PublishedFormIssue.ComponentTypeNotInstalled, formId, component.Id, component.Kind));
            // The stored container flag must agree with the installed definition, because later
            // add, move and copy checks rely on IsContainer when choosing a parent.
            if (definition.IsContainer != component.IsContainer) return Invalid(new PublishedFormDiagnostic(PublishedFormIssue.ComponentContainerMismatch, formId, component.Id, component.Kind));
            // Registry-specific validation runs last for each component, and its diagnostic is
            // returned as is.
            if (registry.Validate(formId, component, definition) is { } registryIssue) return Invalid(registryIssue);
        }
        // A changed initial filter must still be accepted by the catalog for the form's class.
        if (form.InitialFilter is { } reopenedFilter && !(original.InitialFilter is { } originalFilter && JsonElement.DeepEquals(reopenedFilter, originalFilter)))
        {
            // Reached only when a filter is present and differs from the base one; a removed or
            // unchanged filter skips revalidation. A changed filter needs a class id and must
            // deserialize to a condition.
            if (form.ClassId is not { } reopenedClassId || JsonSerializer.Deserialize<QueryCondition>(reopenedFilter, PublishedFormCatalog.JsonFormat) is not { } reopenedCondition)
                return Invalid(new PublishedFormDiagnostic(PublishedFormIssue.InvalidInitialFilter, formId));
            // The catalog decides validity; when it returns no filter, its validation detail is
            // attached to the failure.
            var reopenedCapture = catalog.CaptureInitialFilter(reopenedClassId, reopenedCondition);
            if (reopenedCapture.Filter is null)
                return Invalid(new PublishedFormDiagnostic(PublishedFormIssue.InvalidInitialFilter, formId)) with { FilterValidation = reopenedCapture.Validation };
        }
        // Starts from the catalog's base form so every published field keeps the catalog value;
        // only components, labels and filter come from the export, with components passed through
        // the catalog's ordering.
        var recorded = original with { Components = PublishedFormCatalog.OrderComponents(form.Components), Labels = form.Labels, InitialFilter = form.InitialFilter };
        // The new instance gets a fresh DraftRevision; the exported revision was only checked for
        // format and is not carried over.
        return new(new PublishedFormDraft(catalog, PublishedFormCatalog.CaptureJson(recorded)), null);
    }

    /// <summary>Replaces or clears the optional initial filter when expectedDraftRevision identifies this draft.</summary>
    public FormDraftEditResult EditInitialFilter(string expectedDraftRevision, QueryCondition? filter)
    {
        // The caller must present this instance's own revision; any other value is refused before
        // the schema is read.
        if (expectedDraftRevision != DraftRevision) return new(null, FormDraftEditIssue.RevisionMismatch);
        var form = ReadSchema();
        if (filter is null)
            return form.InitialFilter is null ? new(this, null) : CreateRevision(form with { InitialFilter = null });
        // A filter is captured against the form's class, so a form without ClassId cannot take
        // one.
        if (form.ClassId is not { } classId) return new(null, FormDraftEditIssue.InitialFilterClassMissing);
        var captured = catalog.CaptureInitialFilter(classId, filter);
        if (captured.Filter is null) return new(null, FormDraftEditIssue.InvalidInitialFilter) { FilterValidation = captured.Validation };
        // The stored filter is the catalog's serialization of the captured condition, not the
        // caller's object, so equivalent inputs compare equal below.
        var canonical = JsonSerializer.SerializeToElement(captured.Filter.OriginalCondition, PublishedFormCatalog.JsonFormat);
        // If the canonical filter equals the stored one, this draft is returned and no new
        // revision is allocated.
        return form.InitialFilter is { } existing && JsonElement.DeepEquals(existing, canonical) ? new(this, null) : CreateRevision(form with { InitialFilter = canonical });
    }

    /// <summary>Sets or removes one form/component label. Existing placement keys remain unchanged.</summary>
    public FormDraftEditResult EditLabel(string expectedDraftRevision, string? componentId, string locale, string? translation)
    {
        if (expectedDraftRevision != DraftRevision) return new(null, FormDraftEditIssue.RevisionMismatch);
        // Locale must be non-blank, and locale and translation must be well-formed UTF-16. A null
        // translation means remove the key.
        if (string.IsNullOrWhiteSpace(locale) || !HasValidUnicode(locale) || translation is not null && !HasValidUnicode(translation)) return new(null, FormDraftEditIssue.InvalidLabelEdit);
        var form = ReadSchema();
        PublishedFormComponent? component = null;
        if (componentId is not null)
        {
            // A null componentId targets the form's own labels; a non-null id must match a
            // component exactly.
            component = form.Components.FirstOrDefault(item => item.Id == componentId);
            if (component is null) return new(null, FormDraftEditIssue.ComponentMissing);
        }
        var current = component is null ? form.Labels : component.Labels;
        string? existingTranslation = null;
        var currentHadKey = current is not null && current.TryGetValue(locale, out existingTranslation);
        // No-op cases return this draft: removing an absent locale, or setting a locale to the
        // value it already has. Example: with current labels en=Save, translation Save for en
        // returns the same draft, and so does a null translation for fr.
        if (translation is null ? !currentHadKey : translation == existingTranslation) return new(this, null);
        // Changes go into a new ordinal dictionary, and the form or component record is replaced
        // through with rather than mutated.
        var labels = current is null ? new Dictionary<string, string>(StringComparer.Ordinal) : new Dictionary<string, string>(current, StringComparer.Ordinal);
        if (translation is null) labels.Remove(locale); else labels[locale] = translation;
        if (component is null) return CreateRevision(form with { Labels = labels });
        var edited = component with { Labels = labels };
        // Only the matching component is swapped; every other component and the list order stay as
        // read.
        return CreateRevision(form with { Components = [.. form.Components.Select(item => item.Id == componentId ? edited : item)] });
    }

    /// <summary>Adds one typed child at a target index. The supplied component ID must be a valid token not yet used in the form.</summary>
    public FormDraftEditResult AddComponent(string expectedDraftRevision, string? targetParentId, int targetIndex, PublishedFormComponent component)
    {
        if (expectedDraftRevision != DraftRevision) return new(null, FormDraftEditIssue.RevisionMismatch);
        // Without an installed registry the catalog's own issue is returned, falling back to
        // RegistryEvidenceMissing when it reports none.
        if (catalog.ComponentRegistry is not { } registry) return new(null, catalog.RegistryIssue ?? FormDraftEditIssue.RegistryEvidenceMissing);
        // Read with ?. so a null component reaches the identity check below instead of throwing
        // here.
        var componentId = component?.Id;
        if (component is null || !InstalledFormComponentRegistry.ValidToken(componentId)) return new(null, FormDraftEditIssue.InvalidComponentIdentity);
        if (registry.Find(component.Kind) is not { } definition) return new(null, FormDraftEditIssue.ComponentTypeNotInstalled);
        var form = ReadSchema();
        var components = form.Components.Select(item => item).ToArray();
        var byId = components.ToDictionary(item => item.Id, StringComparer.Ordinal);
        // The id must be new across the whole form, not only among the target siblings.
        if (byId.ContainsKey(componentId)) return new(null, FormDraftEditIssue.DuplicateComponentIdentity);
        if (CheckTargetParent(byId, targetParentId) is { } parentIssue) return new(null, parentIssue);
        // Siblings keep their current sequence order, and targetIndex equal to their count
        // appends. Example: with three siblings, 0 to 3 are accepted and 4 is out of range.
        var siblings = components.Where(item => item.ParentId == targetParentId).ToList();
        if (targetIndex < 0 || targetIndex > siblings.Count) return new(null, FormDraftEditIssue.TargetIndexOutOfRange);
        try
        {
            // The caller's component is round-tripped through JSON into a detached copy, with
            // parent and order set from the target and IsContainer taken from the installed
            // definition rather than from the caller.
            var candidate = JsonSerializer.Deserialize<PublishedFormComponent>(PublishedFormCatalog.CaptureJson(component with { ParentId = targetParentId, Order = targetIndex, IsContainer = definition.IsContainer }), PublishedFormCatalog.JsonFormat)!;
            if (registry.Validate(form.Id, candidate, definition) is { } diagnostic) return new(null, FormDraftEditIssue.InvalidComponent) { ComponentDiagnostic = diagnostic };
            siblings.Insert(targetIndex, candidate);
            // Renumbers every sibling, including the new one, to its list position and writes them
            // into byId, which is how the new component enters the set passed to CreateRevision.
            AssignOrder(siblings, byId);
            return CreateRevision(form, byId.Values);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { return new(null, FormDraftEditIssue.InvalidComponent) { ComponentDiagnostic = new(PublishedFormIssue.InvalidJson, form.Id, componentId) }; }
    }

    /// <summary>Partially replaces layout/appearance properties by setting only the exact requested names. Missing/omitted names are retained; duplicate or wrong types are invalid.</summary>
    public FormDraftEditResult EditComponentProperties(string expectedDraftRevision, string componentId, IReadOnlyList<FormDraftPropertyEdit>? edits)
    {
        if (expectedDraftRevision != DraftRevision) return new(null, FormDraftEditIssue.RevisionMismatch);
        if (catalog.ComponentRegistry is not { } registry) return new(null, catalog.RegistryIssue ?? FormDraftEditIssue.RegistryEvidenceMissing);
        var form = ReadSchema();
        var components = form.Components.Select(item => item).ToArray();
        var index = Array.FindIndex(components, item => item.Id == componentId);
        if (index < 0) return new(null, FormDraftEditIssue.ComponentMissing);
        var component = components[index];
        if (registry.Find(component.Kind) is not { } definition) return new(null, FormDraftEditIssue.ComponentTypeNotInstalled);
        // An empty or null edit list is invalid rather than a no-op; it is checked only after the
        // component and its kind resolve.
        if (edits is null || edits.Count <= 0) return InvalidPropertyEdit(PublishedFormIssue.InvalidProperty);
        var properties = (component.Properties ?? []).ToList();
        // Maps each existing property name to its list position so an edit replaces in place; new
        // names are appended after the existing ones.
        var positions = properties.Select((property, position) => (property.Name, position)).ToDictionary(item => item.Name, item => item.position, StringComparer.Ordinal);
        var requested = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (var edit in edits)
            {
                // Only names declared by the installed definition and marked as layout or
                // appearance may be set; a null edit or null name is also invalid.
                if (edit is null || edit.Name is not { } name || !definition.Properties.TryGetValue(name, out var property) || !property.IsLayoutOrAppearance)
                    return InvalidPropertyEdit(PublishedFormIssue.InvalidProperty, edit?.Name);
                // Checked by name across the whole request, so the same name twice fails even if
                // both values are identical.
                if (!requested.Add(name)) return InvalidPropertyEdit(PublishedFormIssue.DuplicateProperty, name);
                // The value's JSON kind must be one the definition allows; for example a string
                // value for a property allowing only numbers is invalid.
                if (!property.ValueKinds.Contains(edit.Value.ValueKind)) return InvalidPropertyEdit(PublishedFormIssue.InvalidProperty, name);
                var value = PublishedFormCatalog.CaptureJson(edit.Value);
                if (positions.TryGetValue(name, out var position))
                {
                    var existing = properties[position];
                    // An existing property stored with a type other than the definition's is not
                    // overwritten.
                    if (existing.Type != property.Type) return InvalidPropertyEdit(PublishedFormIssue.InvalidProperty, name);
                    properties[position] = existing with { Value = value };
                }
                else properties.Add(new PublishedFormProperty(name, property.Type, value));
            }
            // Every failed edit returns before this point, so a request applies completely or not
            // at all.
            components[index] = component with { Properties = properties };
            return CreateRevision(form, components);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { return InvalidPropertyEdit(PublishedFormIssue.InvalidJson); }
        // A local function declared after its uses; it captures form and componentId so every
        // failure names the form and component, plus the offending property name when known.
        FormDraftEditResult InvalidPropertyEdit(PublishedFormIssue issue, string? subject = null) => new(null, FormDraftEditIssue.InvalidPropertyEdit) { ComponentDiagnostic = new(issue, form.Id, componentId, subject) };
    }

    /// <summary>Replaces or adds the database binding of one slot after the registry resolves its class, optional attribute and field type.
    /// This never edits published rows.</summary>
    public FormDraftEditResult EditComponentBinding(string expectedDraftRevision, string componentId, string? slot, int classId, int? attributeId = null)
    {
        if (expectedDraftRevision != DraftRevision) return new(null, FormDraftEditIssue.RevisionMismatch);
        if (catalog.ComponentRegistry is not { } registry) return new(null, catalog.RegistryIssue ?? FormDraftEditIssue.RegistryEvidenceMissing);
        var form = ReadSchema();
        var components = form.Components.Select(item => item).ToArray();
        var index = Array.FindIndex(components, item => item.Id == componentId);
        if (index < 0) return new(null, FormDraftEditIssue.ComponentMissing);
        var component = components[index];
        if (registry.Find(component.Kind) is not { } definition) return new(null, FormDraftEditIssue.ComponentTypeNotInstalled);
        // The registry checks the slot, class and optional attribute against the definition and
        // supplies the field type; the caller never provides the field type.
        var diagnostic = registry.ResolveBinding(form.Id, component.Id, definition, slot, classId, attributeId, out var fieldType);
        if (diagnostic is not null) return new(null, FormDraftEditIssue.InvalidBindingEdit) { ComponentDiagnostic = diagnostic };
        var bindings = (component.Bindings ?? []).ToList();
        // Bindings are matched by slot with string equality; a slot not yet present is appended.
        var bindingIndex = bindings.FindIndex(binding => binding.Slot == slot);
        if (bindingIndex < 0) bindings.Add(new PublishedFormBinding(slot, classId, attributeId, fieldType));
        else
        {
            var existing = bindings[bindingIndex];
            // An identical binding returns this draft unchanged.
            if (existing.ClassId == classId && existing.AttributeId == attributeId && existing.FieldType == fieldType) return new(this, null);
            bindings[bindingIndex] = existing with { ClassId = classId, AttributeId = attributeId, FieldType = fieldType };
        }
        components[index] = component with { Bindings = bindings };
        // Unlike the tree edits, this keeps the component list as read and hands it straight to
        // CreateRevision.
        return CreateRevision(form with { Components = components });
    }

    /// <summary>Moves one component without traversing referenced/dependent subtrees.</summary>
    public FormDraftEditResult Move(string expectedDraftRevision, string? componentId, string? targetParentId, int targetIndex)
    {
        if (expectedDraftRevision != DraftRevision) return new(null, FormDraftEditIssue.RevisionMismatch);
        var form = ReadSchema();
        var components = form.Components.Select(component => component).ToArray();
        var byId = components.ToDictionary(component => component.Id, StringComparer.Ordinal);
        // A null or unknown id is reported as missing.
        if (componentId is null || !byId.TryGetValue(componentId, out var component)) return new(null, FormDraftEditIssue.ComponentMissing);
        if (CheckTargetParent(byId, targetParentId) is { } parentIssue) return new(null, parentIssue);
        // Walks up from the target parent through ParentId links; reaching the moved component
        // means the target lies inside its own subtree, which would form a cycle. A top-level
        // target ends the walk at once.
        for (var walk = targetParentId; walk is not null; walk = byId[walk].ParentId)
            if (walk == componentId) return new(null, FormDraftEditIssue.PlacementCycle);
        // Groups components by parent in sequence order, with top-level components under the null
        // key.
        var lookup = components.ToLookup(component => component.ParentId, StringComparer.Ordinal);
        var sourceSiblings = lookup[component.ParentId].ToList();
        var sourceIndex = sourceSiblings.FindIndex(component => component.Id == componentId);
        // For a move within one parent both lists are the same object, so removal and insertion
        // act on one sibling list.
        var samePlace = component.ParentId == targetParentId;
        var targetSiblings = samePlace ? sourceSiblings : lookup[targetParentId].ToList();
        // Within one parent the component is removed before insertion, so the largest index is
        // count minus one. Example: siblings A, B, C and moving A to index 2 gives B, C, A; index
        // 3 is rejected. Under a new parent, count itself is allowed.
        var targetMax = samePlace ? targetSiblings.Count - 1 : targetSiblings.Count;
        if (targetIndex < 0 || targetIndex > targetMax) return new(null, FormDraftEditIssue.TargetIndexOutOfRange);
        // Moving to the current position is a no-op that keeps this draft.
        if (samePlace && targetIndex == sourceIndex) return new(this, null);
        sourceSiblings.RemoveAt(sourceIndex);
        targetSiblings.Insert(targetIndex, component with { ParentId = targetParentId });
        // The old parent's remaining children are renumbered only when the component left them;
        // the target list is always renumbered, which also stores the moved component with its new
        // parent.
        if (!samePlace) AssignOrder(sourceSiblings, byId);
        AssignOrder(targetSiblings, byId);
        return CreateRevision(form, byId.Values);
    }

    /// <summary>Copies one subtree. Caller-supplied every subtree node ID; data bindings are copied as-is and nothing else is rewritten.</summary>
    public FormDraftEditResult CopySubtree(string expectedDraftRevision, string? componentId, string? targetParentId, int targetIndex, IReadOnlyDictionary<string, string>? newIds)
    {
        if (expectedDraftRevision != DraftRevision) return new(null, FormDraftEditIssue.RevisionMismatch);
        var form = ReadSchema();
        var components = form.Components.Select(component => component).ToArray();
        var byId = components.ToDictionary(component => component.Id, StringComparer.Ordinal);
        // An id matching no component yields an empty set and is reported as missing.
        var subtree = FindSubtree(components, componentId!);
        if (subtree.Count == 0) return new(null, FormDraftEditIssue.ComponentMissing);
        if (CheckTargetParent(byId, targetParentId) is { } parentIssue) return new(null, parentIssue);
        var siblings = components.Where(component => component.ParentId == targetParentId).ToList();
        if (targetIndex < 0 || targetIndex > siblings.Count) return new(null, FormDraftEditIssue.TargetIndexOutOfRange);
        // Every subtree node maps exactly once. Supplied IDs are validated before insertion.
        if (newIds is null || newIds.Count != subtree.Count) return new(null, FormDraftEditIssue.CopyIdentityMapMismatch);
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Seeded with every existing id, so a new id may clash neither with the form nor with
        // another new id.
        var assigned = new HashSet<string>(byId.Keys, StringComparer.Ordinal);
        foreach (var (source, target) in newIds)
        {
            // Each source must be a node of the copied subtree and appear once.
            if (source is null || !subtree.Contains(source) || map.ContainsKey(source)) return new(null, FormDraftEditIssue.CopyIdentityMapMismatch);
            // Target ids must be non-blank, well-formed UTF-16 registry tokens.
            if (string.IsNullOrWhiteSpace(target) || !HasValidUnicode(target) || !InstalledFormComponentRegistry.ValidToken(target)) return new(null, FormDraftEditIssue.InvalidCopyIdentity);
            if (!assigned.Add(target)) return new(null, FormDraftEditIssue.DuplicateCopyIdentity);
            map.Add(source, target);
        }
        if (map.Count != subtree.Count) return new(null, FormDraftEditIssue.CopyIdentityMapMismatch);
        var root = byId[componentId!];
        // Only the copied root goes into the target siblings, under its new id and the target
        // parent; AssignOrder then adds it to byId and renumbers those siblings.
        siblings.Insert(targetIndex, root with { Id = map[root.Id], ParentId = targetParentId });
        AssignOrder(siblings, byId);
        // The other subtree nodes are grouped by their original parent, which FindSubtree
        // guarantees is inside the subtree, so map always resolves the new parent id; order
        // restarts at zero per parent in sequence order.
        foreach (var group in components.Where(component => component.Id != componentId && subtree.Contains(component.Id)).ToLookup(component => component.ParentId, StringComparer.Ordinal))
        {
            var parent = map[group.Key!];
            var order = 0;
            foreach (var item in group)
            {
                var id = map[item.Id];
                // The new ids were already checked unique against the form; every other field,
                // including bindings, is copied unchanged.
                byId.Add(id, item with { Id = id, ParentId = parent, Order = order++ });
            }
        }
        return CreateRevision(form, byId.Values);
    }

    /// <summary>Removes any child or complete subtree and its sibling orders. External value references/parent placements are invalid and never removed.</summary>
    public FormDraftEditResult RemoveSubtree(string expectedDraftRevision, string? componentId)
    {
        if (expectedDraftRevision != DraftRevision) return new(null, FormDraftEditIssue.RevisionMismatch);
        var form = ReadSchema();
        var components = form.Components.Select(component => component).ToArray();
        // Collects the root and its descendants; a null or unknown id gives an empty set.
        var removed = FindSubtree(components, componentId!);
        if (removed.Count == 0) return new(null, FormDraftEditIssue.ComponentMissing);
        // Removal is refused whenever anything kept in the form still names a removed id, and the
        // refusal lists every such location; nothing is deleted in that case.
        var dependentReferences = FindDependentReferences(form, components, removed);
        if (dependentReferences.Count > 0) return new(null, FormDraftEditIssue.UnsupportedDependentReference) { DependentReferences = dependentReferences };
        return CreateRevision(form, components.Where(component => !removed.Contains(component.Id)));
    }

    /// <summary>
    /// Tree edits pass unordered collections such as byId.Values; they go through the catalog's
    /// OrderComponents before being stored.
    /// </summary>
    private FormDraftEditResult CreateRevision(PublishedFormSchema form, IEnumerable<PublishedFormComponent> components)
    {
        return CreateRevision(form with { Components = PublishedFormCatalog.OrderComponents(components) });
    }

    private FormDraftEditResult CreateRevision(PublishedFormSchema form)
    {
        // Serializing the edited working copy produces the new snapshot, and the new instance gets
        // its own DraftRevision.
        var revised = JsonSerializer.SerializeToElement(form, PublishedFormCatalog.JsonFormat);
        return new(new PublishedFormDraft(catalog, revised), null);
    }

    /// <summary>
    /// Makes one pass in sequence order and adds a component when it is the root or its parent is
    /// already in the set, so it relies on every parent appearing before its children. Example:
    /// root R, then child C, then grandchild G collects all three.
    /// </summary>
    private static HashSet<string> FindSubtree(IEnumerable<PublishedFormComponent> components, string rootId)
    {
        var subtree = new HashSet<string>(StringComparer.Ordinal);
        foreach (var component in components)
        {
            if (component.Id == rootId || component.ParentId is not null && subtree.Contains(component.ParentId)) subtree.Add(component.Id);
        }
        return subtree;
    }

    /// <summary>
    /// A null parent means top level and is always accepted; otherwise the parent must exist and be
    /// a container.
    /// </summary>
    private static FormDraftEditIssue? CheckTargetParent(Dictionary<string, PublishedFormComponent> byId, string? parentId)
    {
        if (parentId is null) return null;
        if (!byId.TryGetValue(parentId, out var parent)) return FormDraftEditIssue.TargetParentMissing;
        return parent.IsContainer ? null : FormDraftEditIssue.TargetParentNotContainer;
    }

    /// <summary>
    /// Accepts surrogates only as high-low pairs and skips the low half. Example: a lone high
    /// surrogate, or a low surrogate not preceded by a high one, fails; an empty string passes.
    /// </summary>
    internal static bool HasValidUnicode(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsSurrogate(value[index]))
            {
                if (!char.IsSurrogatePair(value, index)) return false;
                index++;
            }
        }
        return true;
    }

    /// <summary>
    /// Sets each sibling's Order to its list index and writes it into byId under its id, adding
    /// entries for inserted components and replacing existing ones.
    /// </summary>
    private static void AssignOrder(List<PublishedFormComponent> siblings, Dictionary<string, PublishedFormComponent> byId)
    {
        for (var index = 0; index < siblings.Count; index++)
        {
            var component = siblings[index];
            byId[component.Id] = component with { Order = index };
        }
    }

    /// <summary>
    /// Null dictionaries pass; otherwise every key must be a registry token and every value a
    /// non-null, well-formed UTF-16 string.
    /// </summary>
    internal static bool AreValidLabels(IReadOnlyDictionary<string, string>? labels) => labels is null || labels.All(label => InstalledFormComponentRegistry.ValidToken(label.Key) && label.Value is not null && HasValidUnicode(label.Value));

    /// <summary>
    /// Scans what remains of the form for removed ids, both as string values and as object member
    /// names, and records JSON Pointer paths that follow the schema's JSON shape.
    /// </summary>
    private static IReadOnlyList<FormDraftDependentReference> FindDependentReferences(PublishedFormSchema form, PublishedFormComponent[] components, HashSet<string> removed)
    {
        var matches = new List<FormDraftDependentReference>();
        // Form extensions start at the root path, so an extension named x is reported at /x.
        VisitExtensions(form.Extensions, "");
        if (form.InitialFilter is { } initialFilter) Visit(initialFilter, "/initialFilter");
        if (form.Placements is not null)
            for (var location = 0; location < form.Placements.Count; location++) VisitExtensions(form.Placements[location].Extensions, $"/placements/{location}");
        for (var location = 0; location < components.Length; location++)
        {
            var component = components[location];
            // Components being removed are skipped, so references among them do not block removal.
            if (removed.Contains(component.Id)) continue;
            // The index is the component's position in the list as read, so paths point into the
            // stored components array.
            var path = $"/components/{location}";
            VisitExtensions(component.Extensions, path);
            if (component.Properties is not null)
                for (var position = 0; position < component.Properties.Count; position++)
                {
                    var property = component.Properties[position];
                    var propertyPath = $"{path}/properties/{position}";
                    Visit(property.Value, propertyPath + "/value");
                    VisitExtensions(property.Extensions, propertyPath);
                }
            if (component.Bindings is not null)
                for (var bindingIndex = 0; bindingIndex < component.Bindings.Count; bindingIndex++) VisitExtensions(component.Bindings[bindingIndex].Extensions, $"{path}/bindings/{bindingIndex}");
        }
        // Distinct drops repeats by the reference type's equality before returning a read-only
        // array.
        return matches.Distinct().ToArray().AsReadOnly();

        void VisitExtensions(Dictionary<string, JsonElement>? extensions, string path)
        {
            if (extensions is not null) foreach (var (name, value) in extensions) Walk(name, value, path);
        }

        void Walk(string name, JsonElement value, string parent)
        {
            // Escapes as JSON Pointer requires, ~ before /, so an inserted ~1 is not escaped
            // again. Example: member a/b~c becomes a~1b~0c.
            var location = parent + "/" + name.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
            // A member name equal to a removed id counts as a reference even when its value does
            // not.
            if (removed.Contains(name)) matches.Add(new FormDraftDependentReference(name, location));
            Visit(value, location);
        }

        // Numbers, booleans and null cannot hold an id and are ignored.
        void Visit(JsonElement value, string path)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    var text = value.GetString()!;
                    if (removed.Contains(text)) matches.Add(new FormDraftDependentReference(text, path));
                    break;
                case JsonValueKind.Object:
                    foreach (var item in value.EnumerateObject()) Walk(item.Name, item.Value, path);
                    break;
                case JsonValueKind.Array:
                    var index = 0;
                    foreach (var item in value.EnumerateArray()) Visit(item, $"{path}/{index++}");
                    break;
            }
        }
    }

    /// <summary>
    /// Unknown members make deserialization fail and SchemaVersion must be present; an absent
    /// Schema comes back with ValueKind Undefined and fails the object check in Reopen.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record ExportDocument([property: JsonRequired] int SchemaVersion, string BaseCatalogRevision, string FormId,
        string BaseFormRevision, string ModelRevision, string DraftRevision, JsonElement Schema);
}
