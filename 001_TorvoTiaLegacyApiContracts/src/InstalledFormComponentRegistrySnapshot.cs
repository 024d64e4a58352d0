using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Form components installed for one adapter and database version.</summary>
public sealed record InstalledFormComponentRegistrySnapshot(
    int SchemaVersion,
    string ModelContext,
    string ModelRevision,
    int AdapterContractVersion,
    string AdapterVersion,
    LegacyDatabaseVersion DbVersion,
    ImmutableArray<InstalledFormComponentDefinition> Components)
{
    public const int CurrentSchemaVersion = 1;
}

/// <summary>One form component from an installed component schema.</summary>
public sealed record InstalledFormComponentDefinition(
    string Kind,
    bool IsContainer,
    ImmutableArray<InstalledFormPropertyDefinition> Properties,
    ImmutableArray<InstalledFormBindingDefinition> Bindings);

/// <summary>A property name, value type, and value shape from an installed component schema.</summary>
/// <param name="ValueKinds">JSON value kinds accepted by the installed component schema.</param>
public sealed record InstalledFormPropertyDefinition(
    string Name,
    string Type,
    ImmutableArray<JsonValueKind> ValueKinds,
    bool Required = false)
{
    /// <summary>
    /// Not a positional parameter, so it stays false unless set in an object initializer.
    /// </summary>
    public bool IsLayoutOrAppearance { get; init; }
}

/// <summary>A component data binding and the field types its slot accepts.</summary>
/// <param name="Slot">The logical slot name.</param>
/// <param name="FieldTypes">Accepted legacy field types. Empty accepts only an absent field type.</param>
public sealed record InstalledFormBindingDefinition(
    string Slot,
    ImmutableArray<LegacyFieldType> FieldTypes,
    bool Required = false)
{
    /// <summary>
    /// False is omitted from written JSON, so only slots that support state selection carry the
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SupportsStateSelection { get; init; }

    /// <summary>
    /// A null field type passes only when FieldTypes is empty; a concrete type must be listed, so
    /// an empty list rejects every concrete type.
    /// </summary>
    internal bool Accepts(LegacyFieldType? fieldType)
        => fieldType is { } actual ? FieldTypes.Contains(actual) : FieldTypes.IsEmpty;
}
