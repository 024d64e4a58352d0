using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>A field inside a class definition (main field or calculated attribute).</summary>
public sealed record ClassField(
    string Name,
    LegacyFieldType Type,
    bool Nullable)
{
    /// <summary>
    /// Each optional member below is left out of the JSON when null, and reading JSON without that
    /// key leaves it null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? AttributeId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? DeclaringClassId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? LocalizedLabel { get; init; }
    /// <summary>
    /// Only null is omitted, so false is still written and stays distinct from an unstated flag.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? RequiredInCard { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? IsCalculatedAttribute { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? ReadOnlyInSchema { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? MaxTextLength { get; init; }
    /// <summary>
    /// A null default and no default both become an absent key and read back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public LegacyValue? DefaultValue { get; init; }
}

/// <summary>A forward-reference in a class definition (field → class link).</summary>
public sealed record ClassReference(
    int AttributeId,
    string FieldName,
    int TargetClassId);

/// <summary>A reverse reference (another class points to this class).</summary>
public sealed record ClassReverseReference(
    int AttributeId,
    int SourceClassId);

/// <summary>A unique constraint on one or more fields.</summary>
public sealed record ClassUniqueConstraint(
    string Name,
    System.Collections.Generic.IReadOnlyList<int> AttributeIds);

/// <summary>An extension entry at class level.</summary>
public sealed record ClassModelExtension(
    string Kind,
    int Version,
    string Payload)
{
    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? AttributeId { get; init; }
}
