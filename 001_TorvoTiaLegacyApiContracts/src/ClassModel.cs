using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// In-memory mirror of one row in the TorvoTia class registry (Class_ table),
/// together with that class's field descriptors (Field_ table).
/// </summary>
/// <param name="Id">Class.id_ - the "class number".</param>
/// <param name="Name">Class.Name - display name.</param>
/// <param name="ModelRevision">Class.Model_rev_no.</param>
/// <param name="Fields">All fields for this class.</param>
public sealed record ClassModel(
    int Id,
    string Name,
    string ModelRevision,
    IReadOnlyList<ClassField> Fields)
{
    /// <summary>
    /// Localized display label. Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LocalizedLabel { get; init; }

    /// <summary>
    /// This class's outbound references. Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ClassReference>? References { get; init; }

    /// <summary>
    /// Inbound references (other classes that point here). Omitted from
    /// JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ClassReverseReference>? ReverseReferences { get; init; }

    /// <summary>
    /// Multi-attribute unique constraints. Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ClassUniqueConstraint>? UniqueConstraints { get; init; }

    /// <summary>
    /// Per-class extension properties. Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ClassModelExtension>? Extensions { get; init; }
}
