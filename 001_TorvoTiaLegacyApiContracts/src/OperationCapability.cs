/*
 * Turns advertised operation statuses into capability records that serialize to JSON, and checks
 * reported capabilities against them. FromStatus gives the canonical record for a status, and
 * Matches accepts either that record or a retryable database-unavailable form. The catalog builds
 * ordinal-keyed maps from operation names to statuses read off an AdapterDescriptor, deriving the
 * transport operations from the metadata and read-record statuses. It also lists the OData
 * operation and filter names, pairing each filter with its short name.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Deserialization fails on any JSON property that does not map to a member, so payloads carrying
/// extra fields are rejected rather than silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
/// <summary>Read-only reason why a governed operation can be requested.</summary>
/// <param name="Status">Current compatibility or migration status of the operation behind the governed adapter boundary.</param>
/// <param name="ReasonCode">Stable categorical reason paired with the status.</param>
/// <param name="Retryable">Whether retrying the same request is expected to be useful.</param>
public sealed record OperationCapability(
    LegacyCapabilityStatus Status,
    string ReasonCode,
    bool Retryable)
{
    /// <summary>
    /// Left out of the JSON when null. Record equality includes it, so a capability carrying a
    /// value never equals a FromStatus result, which leaves it unset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    /// <summary>Conservative retry delay in seconds for a retryable constraint observed during query preparation.</summary>
    public int? RetryAfterSeconds { get; init; }

    /// <summary>
    /// Builds the canonical capability for an advertised status, where a null status means the
    /// operation is not advertised. Any other defined status pairs with its own name in upper snake
    /// case (DataDependent: DATA_DEPENDENT). Every canonical result has Retryable false, and an
    /// undefined enum value throws.
    /// </summary>
    internal static OperationCapability FromStatus(LegacyCapabilityStatus? status) => status switch
    {
        LegacyCapabilityStatus.Native or LegacyCapabilityStatus.Adapter =>
            new(status.Value, "AVAILABLE", false),
        LegacyCapabilityStatus.MigrationRequired =>
            new(status.Value, "MIGRATION_REQUIRED", false),
        LegacyCapabilityStatus.Unavailable => new(
            LegacyCapabilityStatus.Unavailable,
            "DATABASE_UNAVAILABLE",
            false),
        null => new(
            LegacyCapabilityStatus.Unavailable,
            "OPERATION_NOT_ADVERTISED",
            false),
        { } other when Enum.IsDefined(other) => new(other, System.Text.Json.JsonNamingPolicy.SnakeCaseUpper.ConvertName(other.ToString()), false),
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, the second branch is one whole alternative. It
    /// applies only when both the advertised status and this status are Unavailable, and covers the
    /// retryable form that the canonical record lacks. Example: advertised Unavailable with
    /// (Unavailable, DATABASE_UNAVAILABLE, true, RetryAfterSeconds 30) matches; with -5 it fails;
    /// with RetryAfterSeconds null it matches.
    /// </summary>
    internal bool Matches(LegacyCapabilityStatus? advertised) =>
        this == FromStatus(advertised) ||
        advertised == LegacyCapabilityStatus.Unavailable &&
        Status == LegacyCapabilityStatus.Unavailable &&
        ReasonCode == "DATABASE_UNAVAILABLE" &&
        Retryable &&
        (RetryAfterSeconds is not { } retrySeconds || retrySeconds >= 0);

}

/// <summary>
/// Each call to either map builder returns a new dictionary, so callers may change what they get
/// without affecting later calls.
/// </summary>
internal static class OperationCapabilityCatalog
{
    internal const string ODataService = "getODataService";
    internal const string ODataMetadata = "getODataMetadata";
    internal const string ODataRecords = "getODataRecords";
    internal const string ODataOrdering = "getODataRecords.ordering";
    internal const string ODataRecordsFilter = "getODataRecords.filter";
    internal const string ODataFilterEquality = "getODataRecords.filterEquality";
    internal const string ODataFilterRange = "getODataRecords.filterRange";
    internal const string ODataFilterNull = "getODataRecords.filterNull";
    internal const string ODataFilterTree = "getODataRecords.filterTree";
    internal const string ODataFilterStartsWith = "getODataRecords.filterStartsWith";
    internal const string ODataFilterContains = "getODataRecords.filterContains";
    internal const string ODataTotalCount = "getODataRecords.totalCount";
    internal const string RelatedRecord = "getRelatedRecord";
    internal const string Projection = "queryClassRecords.projection";
    internal const string RelativeDay = "queryClassRecords.relativeDay";
    internal const string ReverseLink = "queryClassRecords.reverseLink";
    internal const string FilteredReverseLink = "queryClassRecords.filteredReverseLink";

    /// <summary>
    /// A null value means the descriptor does not advertise that operation, which FromStatus turns
    /// into OPERATION_NOT_ADVERTISED; query features sit under dotted keys beside their parent
    /// queryClassRecords.
    /// </summary>
    internal static Dictionary<string, LegacyCapabilityStatus?> DescriptorOperations(
        AdapterDescriptor descriptor) => new(StringComparer.Ordinal)
        {
            ["getClassModel"] = descriptor.EffectiveMetadataStatus,
            ["getClassTree"] = descriptor.ClassTreeStatus,
            ["getClassRecord"] = descriptor.ReadRecordStatus,
            ["queryClassRecords"] = descriptor.Status,
            ["queryClassRecords.ordering"] = descriptor.QueryOrderingStatus,
            ["queryClassRecords.startsWith"] = descriptor.QueryStartsWithStatus,
            ["queryClassRecords.contains"] = descriptor.QueryContainsStatus,
            ["queryClassRecords.nullFilter"] = descriptor.QueryNullFilterStatus,
            ["queryClassRecords.conditionTree"] = descriptor.QueryConditionTreeStatus,
            ["queryClassRecords.equality"] = descriptor.QueryEqualityStatus,
            ["queryClassRecords.range"] = descriptor.QueryRangeStatus,
            ["queryClassRecords.referenceEquality"] = descriptor.QueryReferenceEqualityStatus,
            ["queryClassRecords.temporalComparison"] = descriptor.QueryTemporalComparisonStatus,
            ["queryClassRecords.recordIds"] = descriptor.QueryRecordIdsStatus,
            ["queryClassRecords.distinct"] = descriptor.QueryDistinctStatus,
            ["queryClassRecords.totalCount"] = descriptor.QueryTotalCountStatus,
            ["queryClassRecords.nativeProjection"] = descriptor.QueryNativeProjectionStatus,
            ["queryClassRecords.groupCount"] = descriptor.QueryGroupCountStatus,
            ["queryClassRecords.groupAggregates"] = descriptor.QueryGroupAggregatesStatus,
            ["queryClassRecords.groupOrdering"] = descriptor.QueryGroupOrderingStatus,
        };

    internal static Dictionary<string, LegacyCapabilityStatus?> TransportOperations(
        AdapterDescriptor descriptor)
    {
        // Native metadata takes on the read-record status as it is, even when that is null.
        // Adapter metadata yields Adapter only if reading records is advertised at all, and any
        // other metadata status yields null. Example: metadata Adapter with read-record Native
        // gives Adapter, and metadata Native with read-record Adapter gives Adapter.
        var legacyMetadata = descriptor.EffectiveMetadataStatus switch
        {
            LegacyCapabilityStatus.Native => descriptor.ReadRecordStatus,
            LegacyCapabilityStatus.Adapter
                when descriptor.ReadRecordStatus is not null =>
                LegacyCapabilityStatus.Adapter,
            _ => null,
        };
        // Both reverse-link operations follow the related-record status, but only when the
        // descriptor reports it can read reverse links.
        var readableReverseLink = descriptor.CanReadReverseLink() ? legacyMetadata : null;
        // Projection is offered only when the query itself is Native or Adapter, and then falls
        // back to Adapter if native projection is not advertised; relative day reuses the temporal
        // comparison status.
        return new(StringComparer.Ordinal)
        {
            [RelatedRecord] = legacyMetadata,
            [Projection] = descriptor.Status is LegacyCapabilityStatus.Native or
                LegacyCapabilityStatus.Adapter ?
                descriptor.QueryNativeProjectionStatus ?? LegacyCapabilityStatus.Adapter : null,
            [RelativeDay] = descriptor.QueryTemporalComparisonStatus,
            [ReverseLink] = readableReverseLink,
            [FilteredReverseLink] = readableReverseLink,
        };
    }

    internal static IReadOnlyList<string> ODataOperations { get; } = [
        ODataService, ODataMetadata, ODataRecords];
    /// <summary>
    /// Each filter operation is paired with its short filter name, and the text filters are kept in
    /// a separate list.
    /// </summary>
    internal static IReadOnlyList<(string Operation, string Name)> ODataFilters { get; } = [
        (ODataFilterEquality, "eq"),
        (ODataFilterRange, "gte"),
        (ODataFilterNull, "isNull")];
    internal static IReadOnlyList<(string Operation, string Name)> ODataTextFilters { get; } = [
        (ODataFilterStartsWith, "startsWith"),
        (ODataFilterContains, "contains")];
}
