/*
 * Immutable records that name and carry sets of polygon areas: a scope and id key a set, and each
 * area ties a record id to its vertices and a color.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record AreaSetScope(
    string Scope,
    string ModelRevision,
    string FormId,
    string FormRevision,
    MasterDetailKey Master,
    FormBindingSlot Detail,
    int DetailClassId,
    int LinkAttributeId);

public sealed record AreaSetKey(AreaSetScope Scope, string Id);

public readonly record struct AreaVertex(double X, double Y)
{
    /// <summary>
    /// True only when neither coordinate is NaN or infinite.
    /// </summary>
    internal bool IsFinite => double.IsFinite(X) && double.IsFinite(Y);
}

public sealed record AreaGeometry(ImmutableArray<AreaVertex> Vertices, string Color);

public sealed record AreaShape(int RecordId, AreaGeometry Geometry);

public sealed record AreaDetailRow(AreaSetScope Scope, QueryRow Row);

public sealed record AreaSet(
    AreaSetKey Key,
    ImmutableArray<AreaShape> Areas)
{
    /// <summary>
    /// Leaves the property out of JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BackgroundId { get; init; }
}
