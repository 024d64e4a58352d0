/*
 * Describes, as an immutable record, what a legacy database adapter reports it can do: the
 * database name, its version, the adapter's version and contract number, and an overall status.
 * Optional per-feature statuses and an operation map are set through object initializers. Each one
 * is left out of the JSON output when null, so a serialized payload carries only the capabilities
 * that were filled in.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// The positional parameters are always written. Record equality compares the Operations dictionary
/// by reference, not by its entries.
/// </summary>
public sealed record DatabaseCapabilities(
    string Database,
    LegacyDatabaseVersion DbVersion,
    string AdapterVersion,
    int AdapterContractVersion,
    LegacyCapabilityStatus Status)
{
    /// <summary>
    /// Null omits the property entirely, but an empty dictionary is still written as an empty
    /// object.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, OperationCapability>? Operations { get; init; }

    /// <summary>
    /// The explicit name fixes the JSON key as "odataClassId" regardless of any naming policy
    /// applied to the other properties.
    /// </summary>
    [JsonPropertyName("odataClassId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ODataClassId { get; init; }

    /// <summary>
    /// A null status means "not reported" and drops the key, which keeps it distinct from any
    /// reported LegacyCapabilityStatus value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? MetadataStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? ClassTreeStatus { get; init; }

    /// <summary>
    /// Each query feature gets its own optional status, so a client can check support for one kind
    /// of query at a time.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryOrderingStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryStartsWithStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryContainsStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryNullFilterStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryConditionTreeStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryEqualityStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryRangeStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryReferenceEqualityStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryTemporalComparisonStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryRecordIdsStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? ReadRecordStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryDistinctStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryTotalCountStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryNativeProjectionStatus { get; init; }

    /// <summary>
    /// The grouping statuses are independent, so group counts may be reported without any
    /// aggregates or ordering.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryGroupCountStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryGroupAggregatesStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryGroupOrderingStatus { get; init; }
}
