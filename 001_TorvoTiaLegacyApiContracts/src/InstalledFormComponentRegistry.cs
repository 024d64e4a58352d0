/*
 * Validates an installed form component registry snapshot against the current model context, model
 * revision and legacy adapter, then builds lookups of component definitions keyed by kind. Load
 * rejects the whole snapshot by returning null on any mismatch, malformed token or duplicate name;
 * it never skips a bad entry and keeps the rest. Callers use Find to get a definition by kind,
 * then ResolveBinding or Validate to check one binding or a whole published component against it,
 * each returning the first diagnostic found or null. The model index given to Load is kept and
 * passed to PublishedFormCatalog for target and component checks.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

internal sealed class InstalledFormComponentRegistry
{
    private readonly PublishedModelCompatibilityAnalyzer.ModelIndex model;
    /// <summary>
    /// Keyed by component kind with ordinal comparison, so kinds that differ only in case are
    /// separate entries.
    /// </summary>
    private readonly Dictionary<string, Definition> definitions;

    private InstalledFormComponentRegistry(
        PublishedModelCompatibilityAnalyzer.ModelIndex model,
        Dictionary<string, Definition> definitions,
        AdapterDescriptor adapter)
    {
        this.model = model;
        this.definitions = definitions;
        Adapter = adapter;
    }

    internal AdapterDescriptor Adapter { get; }

    internal static InstalledFormComponentRegistry? Load(
        InstalledFormComponentRegistrySnapshot snapshot,
        string modelContext,
        string modelRevision,
        AdapterDescriptor? adapter,
        PublishedModelCompatibilityAnalyzer.ModelIndex model)
    {
        // The snapshot must match schema version, context, revision and the adapter's contract
        // version, adapter version and database version, and the adapter's metadata status must be
        // Exact or Experimental; the IsDefault check keeps the loop below from enumerating an
        // uninitialized ImmutableArray, which would throw.
        if (snapshot.SchemaVersion != InstalledFormComponentRegistrySnapshot.CurrentSchemaVersion
            || string.IsNullOrWhiteSpace(modelContext)
            || snapshot.ModelContext != modelContext
            || snapshot.ModelRevision != modelRevision
            || adapter is null
            || adapter.ContractVersion != ILegasyAdapter.CurrentContractVersion
            || !Enum.IsDefined(adapter.DbVersion)
            || !ValidToken(adapter.AdapterVersion)
            || !adapter.HasValidCapabilities()
            || adapter.EffectiveMetadataStatus
                is not (LegacyCapabilityStatus.Exact or LegacyCapabilityStatus.Experimental)
            || snapshot.AdapterContractVersion != adapter.ContractVersion
            || snapshot.AdapterVersion != adapter.AdapterVersion
            || snapshot.DbVersion != adapter.DbVersion
            || snapshot.Components.IsDefault)
        {
            return null;
        }

        var definitions = new Dictionary<string, Definition>(StringComparer.Ordinal);
        foreach (var component in snapshot.Components)
        {
            // A null component fails this pattern too; default arrays are rejected, but empty
            // property or binding lists are accepted.
            if (component is not
                {
                    Properties.IsDefault: false,
                    Bindings.IsDefault: false
                }
                || !ValidToken(component.Kind))
            {
                return null;
            }

            var properties = new Dictionary<string, InstalledFormPropertyDefinition>(StringComparer.Ordinal);
            foreach (var property in component.Properties)
            {
                // Each property needs at least one value kind, none of them Undefined; a failed
                // TryAdd means the same property name appears twice in one component, which
                // rejects the whole snapshot.
                if (property is null
                    || !ValidToken(property.Name)
                    || !ValidToken(property.Type)
                    || property.ValueKinds.IsDefaultOrEmpty
                    || property.ValueKinds.Any(kind =>
                        kind == JsonValueKind.Undefined || !Enum.IsDefined(kind))
                    || !properties.TryAdd(property.Name, property))
                {
                    return null;
                }
            }

            var bindings = new Dictionary<string, InstalledFormBindingDefinition>(StringComparer.Ordinal);
            foreach (var binding in component.Bindings)
            {
                // Unlike ValueKinds, an empty FieldTypes array passes here; only a default array
                // is rejected.
                if (binding is null
                    || !ValidToken(binding.Slot)
                    || binding.FieldTypes.IsDefault
                    || binding.FieldTypes.Any(type => !Enum.IsDefined(type))
                    || !bindings.TryAdd(binding.Slot, binding))
                {
                    return null;
                }
            }

            // A second component with the same kind rejects the snapshot.
            if (!definitions.TryAdd(
                component.Kind,
                new Definition(component.IsContainer, properties, bindings)))
            {
                return null;
            }
        }

        return new InstalledFormComponentRegistry(model, definitions, adapter);
    }

    /// <summary>
    /// A null kind returns null without a lookup, since Dictionary throws on a null key.
    /// </summary>
    internal Definition? Find(string? kind)
        => kind is not null && definitions.TryGetValue(kind, out var definition) ? definition : null;

    internal PublishedFormDiagnostic? ResolveBinding(
        string? formId,
        string? componentId,
        Definition definition,
        string? slot,
        int classId,
        int? attributeId,
        out LegacyFieldType? fieldType)
    {
        // Cleared first so the early return for an unknown slot leaves the out value null.
        fieldType = null;
        // The slot must exist in this component's definition before the model target is resolved.
        if (!ValidToken(slot) || !definition.Bindings.TryGetValue(slot, out var bindingDefinition))
        {
            return new PublishedFormDiagnostic(
                PublishedFormIssue.InvalidBinding,
                formId,
                componentId,
                slot,
                classId,
                attributeId);
        }

        // Any diagnostic from the model lookup is returned unchanged; on success this call sets
        // fieldType.
        var diagnostic = PublishedFormCatalog.ResolveBindingTarget(
            formId,
            componentId,
            slot,
            classId,
            attributeId,
            model,
            out fieldType);
        if (diagnostic is not null)
        {
            return diagnostic;
        }

        // Only a resolved target reaches the type check, so a mismatch is reported as
        // BindingTypeMismatch instead of InvalidBinding.
        return bindingDefinition.Accepts(fieldType)
            ? null
            : new PublishedFormDiagnostic(
                PublishedFormIssue.BindingTypeMismatch,
                formId,
                componentId,
                slot,
                classId,
                attributeId);
    }

    /// <summary>
    /// Reports only the first problem, in a fixed order: generic component checks, declared
    /// properties, missing required properties, declared bindings, then missing required slots.
    /// </summary>
    internal PublishedFormDiagnostic? Validate(
        string formId,
        PublishedFormComponent component,
        Definition definition)
    {
        var diagnostics = new List<PublishedFormDiagnostic>();
        // The ! only silences nullability warnings; a null Id is passed on as it is.
        var componentId = component.Id!;
        PublishedFormCatalog.CheckComponent(formId, componentId, component, model, diagnostics);
        if (diagnostics.Count > 0)
        {
            return diagnostics[0];
        }

        var propertyNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in component.Properties ?? [])
        {
            var name = property.Name!;
            // A property must be declared, carry the same Type string and have a JSON value kind
            // the definition lists; for example, ValueKinds [String] with a value of 5 (Number)
            // gives InvalidProperty named after that property.
            if (!definition.Properties.TryGetValue(name, out var propertyDefinition)
                || property.Type != propertyDefinition.Type
                || !propertyDefinition.ValueKinds.Contains(property.Value.ValueKind))
            {
                return new PublishedFormDiagnostic(
                    PublishedFormIssue.InvalidProperty,
                    formId,
                    componentId,
                    name);
            }

            // Names are collected so required properties can be checked after the loop; a repeated
            // name is recorded once.
            propertyNames.Add(name);
        }
        foreach (var propertyDefinition in definition.Properties.Values)
        {
            // A missing required property is also reported as InvalidProperty, named after the
            // missing definition.
            if (propertyDefinition.Required && !propertyNames.Contains(propertyDefinition.Name))
            {
                return new PublishedFormDiagnostic(
                    PublishedFormIssue.InvalidProperty,
                    formId,
                    componentId,
                    propertyDefinition.Name);
            }
        }

        var slotNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in component.Bindings ?? [])
        {
            var slot = binding.Slot!;
            // Checks the FieldType carried on the binding itself; an unknown slot and a rejected
            // type both give InvalidBinding.
            if (!definition.Bindings.TryGetValue(slot, out var bindingDefinition)
                || !bindingDefinition.Accepts(binding.FieldType))
            {
                return new PublishedFormDiagnostic(
                    PublishedFormIssue.InvalidBinding,
                    formId,
                    componentId,
                    slot,
                    binding.ClassId,
                    binding.AttributeId);
            }
            slotNames.Add(slot);
        }
        foreach (var bindingDefinition in definition.Bindings.Values)
        {
            // A missing required slot is reported without class or attribute ids, since no binding
            // exists to supply them.
            if (bindingDefinition.Required && !slotNames.Contains(bindingDefinition.Slot))
            {
                return new PublishedFormDiagnostic(
                    PublishedFormIssue.InvalidBinding,
                    formId,
                    componentId,
                    bindingDefinition.Slot);
            }
        }

        return null;
    }

    /// <summary>
    /// A token must be non-blank and pass HasValidUnicode; NotNullWhen lets callers treat the value
    /// as non-null after a true result.
    /// </summary>
    internal static bool ValidToken([NotNullWhen(true)] string? value)
        => !string.IsNullOrWhiteSpace(value) && PublishedFormDraft.HasValidUnicode(value);

    /// <summary>
    /// Holds the validated lookups for one component kind, both keyed ordinally.
    /// </summary>
    internal sealed record Definition(
        bool IsContainer,
        IReadOnlyDictionary<string, InstalledFormPropertyDefinition> Properties,
        IReadOnlyDictionary<string, InstalledFormBindingDefinition> Bindings);
}
