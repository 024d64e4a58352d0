/*
 * Immutable JSON contract records describing a report layout: bands hold elements, and each
 * element carries named raw-JSON properties and slot bindings. Schema records describe which
 * properties and bindings an element kind accepts. Optional members are left out of serialized
 * output when unset.
 */
using System.Text.Json;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;
/// <summary>
/// Deserialization throws if the JSON lacks the Type member.
/// </summary>
public sealed record ReportParameter(string Id, [property: JsonRequired] LegacyFieldType Type);
public sealed record ReportParameterRebinding(string ElementId, ReportElementBinding Binding);

public sealed record ReportBand(string Id, string Kind, ImmutableArray<ReportElement> Elements);
public sealed record ReportElement(string Id, string Kind, ImmutableArray<ReportElementProperty> Properties, ImmutableArray<ReportElementBinding> Bindings)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportRunRevision? NestedReport { get; init; }
}
/// <summary>
/// Value keeps the property's JSON as it was read, so any JSON kind fits.
/// </summary>
public sealed record ReportElementProperty(string Name, JsonElement Value);
public sealed record ReportElementBinding(string Slot, string? DatasetId = null, int? AttributeId = null, string? ParameterId = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CalculatedFieldId { get; init; }
}

public sealed record ReportBandSchema(string Kind);
public sealed record ReportElementSchema(string Kind, ImmutableArray<ReportPropertySchema> Properties, ImmutableArray<ReportBindingSchema> Bindings)
{
    /// <summary>
    /// Written only when true; false is omitted.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RequiresNestedReport { get; init; }
}
