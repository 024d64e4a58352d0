/*
 * Immutable records that describe what a report binding slot or property accepts, and what an
 * element binding resolved to.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ReportBindingSchema(string Slot, ImmutableArray<ReportBindingSource> Sources, ImmutableArray<LegacyFieldType> Types, bool Required = false);

/// <summary>
/// Deserializing JSON that lacks Type throws instead of defaulting the value.
/// </summary>
public sealed record ReportPropertySchema(string Name, [property: JsonRequired] LegacyFieldType Type, bool Required = false);

public sealed record ResolvedReportBinding(string BandId, string ElementId, ReportElementBinding Binding,
    PublishedAttributeId? Attribute = null, ClassField? Field = null, ReportParameter? Parameter = null)
{
    /// <summary>
    /// Left out of serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ResolvedReportCalculatedField? CalculatedField { get; init; }
}
