using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One projected object row.</summary>
public sealed record QueryRow(IReadOnlyDictionary<string, LegacyValue> Values)
{
    /// <summary>Per-class record identifier when requested.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Id { get; init; }
    /// <summary>Count of complete matched rows in one grouped-count bucket.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? GroupCount { get; init; }
    /// <summary>Aggregate strings in the requested GroupAggregates order.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Aggregates { get; init; }
}
