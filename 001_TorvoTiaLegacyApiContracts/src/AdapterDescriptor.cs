using System;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Overall descriptor for one adapter. Status is the baseline level: the optional per-feature
/// levels below either match it or stay null, as HasValidCapabilities enforces. Record equality
/// compares every property, including the optional levels.
/// </summary>
public sealed record AdapterDescriptor(
    int ContractVersion,
    string AdapterVersion,
    LegacyDatabaseVersion DbVersion,
    LegacyCapabilityStatus Status)
{
    /// <summary>
    /// Optional levels are omitted from JSON when null. A payload without the property therefore
    /// reads back as null, and each consumer applies the conservative fallback described beside the
    /// property. This property differs from the others in that it overrides Status only for
    /// metadata, and the override is exposed through EffectiveMetadataStatus.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? MetadataStatus { get; init; }

    /// <summary>
    /// Validated against EffectiveMetadataStatus rather than Status, so the class tree always
    /// reports the same level as metadata.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? ClassTreeStatus { get; init; }

    // A null status is a conservative signal from older/custom adapters that
    // may immediately evaluate IOrderedQueryable passthrough. New profiles
    // should report this explicitly so write-only and disabled adapters do
    // not imply LINQ evaluation support merely because metadata probing works.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryOrderingStatus { get; init; }

    // A null starts-with status is treated as the conservative disabled or
    // metadata-only signal for legacy custom adapters. Profiles should state
    // native prefix-pattern tunnel support explicitly so no-code metadata
    // support does not imply evaluated provider support.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryStartsWithStatus { get; init; }

    // A null contains status follows the same conservative evaluated-query
    // default. Adapter profiles should not imply wildcard plugin support merely
    // because a profile can inspect schema metadata.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryContainsStatus { get; init; }

    // A null filter status likewise follows the same conservative custom-
    // adapter fallback. Adapter profiles should state that native filter tunnel
    // support exists rather than implying evaluated-query support from
    // metadata-only surfaces.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryNullFilterStatus { get; init; }

    // A null condition-tree status follows the same conservative fallback as
    // the scalar query capabilities. Older/custom adapters that only understand
    // scalar filters must not imply compound-filter support merely because a
    // descriptor can be read.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryConditionTreeStatus { get; init; }

    // Value-set IN filters are an additive translator capability, so older
    // adapters and third-party profiles may not imply membership equality
    // support merely because raw scalar equality reads exist.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryEqualityStatus { get; init; }

    // A null range status follows the same conservative scalar-read fallback:
    // comparison predicates are additive and must not be implied by descriptors
    // that only exposed lexical equality support.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryRangeStatus { get; init; }

    // A null reference-equality status keeps related-child reverse lookups
    // disabled for adapters that only declare lexical filters or metadata.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryReferenceEqualityStatus { get; init; }

    // A null temporal status keeps legacy descriptors conservative. They do
    // not report support for typed date/time comparison merely because
    // they expose generic scalar equality.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryTemporalComparisonStatus { get; init; }

    // A null record-id status keeps the legacy IOrderedQueryable fallback
    // conservative. Adapters with a tunnel-only or custom projection profile
    // must not imply full-key tuple support through metadata, equality, or
    // materialized reads.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryRecordIdsStatus { get; init; }

    // A null direct-read status preserves compatibility with adapters that
    // predate the direct record read. Keep it conservative: one bounded
    // full-key row read must not imply scans, Skip/Top, counts, or
    // evaluated queries.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? ReadRecordStatus { get; init; }

    // Older/custom adapters may support raw tunnel-string filters without
    // knowing how to de-duplicate projected scalar cells.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryDistinctStatus { get; init; }

    // A null total-count status is a conservative signal from older adapters.
    // Do not infer it from ordering, distinct, or projection support because
    // a filtered count still needs matching-row enumeration. Adapters with
    // native counts should report it explicitly.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryTotalCountStatus { get; init; }

    // A null native-projection status is also conservative for materialized
    // reads. Adapters that can only equality-filter named cells over
    // tunnel/custom plugin routes must not be treated as able to return
    // arbitrary native columns simply because they report LINQ passthrough
    // or distinct support.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryNativeProjectionStatus { get; init; }

    // A null grouped-count status keeps GROUP BY/count disabled for legacy
    // adapters that can evaluate ordinary tunnel filters but cannot count one
    // requested scalar key on the server. Do not infer grouped counts from
    // distinct projection support; an adapter may project cells without being
    // able to aggregate.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryGroupCountStatus { get; init; }

    // A null grouped-aggregate status keeps count/min/max/sum disabled for
    // older descriptors. Callers must not assume min/max/sum merely because
    // grouped counting or another aggregate operation exists.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryGroupAggregatesStatus { get; init; }

    // A null grouped-ordering status keeps group-row ordering disabled for
    // adapters that can report grouped counts or validated aggregate batches
    // without a deterministic client-side row ordering contract.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyCapabilityStatus? QueryGroupOrderingStatus { get; init; }

    /// <summary>
    /// Computed from the stored fields and excluded from JSON, so the payload keeps only the raw
    /// MetadataStatus override. When no override exists, metadata inherits the overall Status.
    /// </summary>
    [JsonIgnore]
    public LegacyCapabilityStatus EffectiveMetadataStatus => MetadataStatus ?? Status;

    // Conservative guard for the current generic record reader route:
    // metadata, reference equality and direct reads must all be reported
    // as available or evaluated-query capable.
    public bool CanReadReverseLink() =>
        EffectiveMetadataStatus is LegacyCapabilityStatus.Available
            or LegacyCapabilityStatus.EvaluatedQueryOnly
        && QueryReferenceEqualityStatus is LegacyCapabilityStatus.Available
            or LegacyCapabilityStatus.EvaluatedQueryOnly
        && ReadRecordStatus is LegacyCapabilityStatus.Available
            or LegacyCapabilityStatus.EvaluatedQueryOnly;

    // Guards against inconsistent third-party implementations from
    // bypassing Contracts validation and producing runtime failures in
    // downstream query capability checks.
    public bool HasValidCapabilities()
    {
        return Enum.IsDefined(Status)
            && (!MetadataStatus.HasValue
                || (MetadataStatus.Value != Status
                && MetadataStatus.Value is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly))
            && (!ClassTreeStatus.HasValue
                || (ClassTreeStatus.Value == EffectiveMetadataStatus
                && ClassTreeStatus.Value is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly))
            && (!QueryOrderingStatus.HasValue
                || (QueryOrderingStatus.Value == Status
                && QueryOrderingStatus.Value is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly))
            && (!QueryStartsWithStatus.HasValue
                || (QueryStartsWithStatus.Value == Status
                && QueryStartsWithStatus.Value is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly))
            && (!QueryContainsStatus.HasValue
                || (QueryContainsStatus.Value == Status
                && QueryContainsStatus.Value is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly))
            && (!QueryNullFilterStatus.HasValue
                || (QueryNullFilterStatus.Value == Status
                && QueryNullFilterStatus.Value is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly))
            && (!QueryConditionTreeStatus.HasValue
                || (QueryConditionTreeStatus.Value == Status
                && QueryConditionTreeStatus.Value is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly))
            && (!QueryEqualityStatus.HasValue || (QueryEqualityStatus.Value == Status
                && QueryConditionTreeStatus == QueryEqualityStatus.Value))
            && (!QueryRangeStatus.HasValue || (QueryRangeStatus.Value == Status
                && QueryConditionTreeStatus == QueryRangeStatus.Value))
            && (!QueryReferenceEqualityStatus.HasValue || (QueryReferenceEqualityStatus.Value == Status
                && QueryConditionTreeStatus == QueryReferenceEqualityStatus.Value))
            && (!QueryTemporalComparisonStatus.HasValue || (QueryTemporalComparisonStatus.Value == Status
                && QueryTemporalComparisonStatus.Value == QueryEqualityStatus
                && QueryTemporalComparisonStatus.Value == QueryRangeStatus))
            && (!QueryRecordIdsStatus.HasValue
                || (QueryRecordIdsStatus.Value == Status
                && QueryRecordIdsStatus.Value is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly))
            && (!ReadRecordStatus.HasValue || (ReadRecordStatus.Value == Status
                && QueryRecordIdsStatus == ReadRecordStatus.Value))
            && (!QueryDistinctStatus.HasValue || (QueryDistinctStatus.Value == Status
                && QueryDistinctStatus.Value == QueryConditionTreeStatus))
            && (!QueryTotalCountStatus.HasValue
                || (QueryTotalCountStatus.Value == Status
                && QueryTotalCountStatus.Value is LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly))
            && (!QueryNativeProjectionStatus.HasValue || (QueryNativeProjectionStatus.Value == Status
                && QueryNativeProjectionStatus.Value == QueryConditionTreeStatus))
            && (!QueryGroupCountStatus.HasValue || (QueryGroupCountStatus.Value == Status
                && QueryConditionTreeStatus == QueryGroupCountStatus.Value))
            && (!QueryGroupAggregatesStatus.HasValue
                || (QueryGroupCountStatus.HasValue && QueryGroupAggregatesStatus.Value == QueryGroupCountStatus.Value))
            && (!QueryGroupOrderingStatus.HasValue
                || (QueryGroupCountStatus.HasValue && QueryGroupOrderingStatus.Value == QueryGroupCountStatus.Value));
    }
}
