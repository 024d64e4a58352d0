using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Immutable blueprint for one named dashboard measure.
/// </summary>
public sealed record DashboardMeasureDefinition(
    string Id,
    string Revision,
    string ModelContext,
    string ModelRevision,
    int ClassId,
    string Operation,
    int? SourceAttributeId,
    LegacyFieldType? SourceType,
    [property: JsonRequired] LegacyFieldType ResultType,
    DashboardDecimalPrecision? Precision,
    [property: JsonRequired] DashboardEmptySetValue EmptySet,
    DashboardRowSelection Selection);

/// <summary>
/// Explicit fixed decimal boundary.
/// </summary>
public sealed record DashboardDecimalPrecision(int Digits, int Scale);

/// <summary>
/// Named reusable row-selection specification.
/// </summary>
public sealed record DashboardRowSelection(
    string Id,
    QueryCondition? RowFilter,
    QueryCondition? GlobalFilter,
    ImmutableArray<QueryCondition> LocalExclusions);

/// <summary>
/// Complete revision input for one page-aware aggregate request.
/// </summary>
public sealed record DashboardMeasureScope(
    string ModelContext,
    string ModelRevision,
    string MeasureId,
    string MeasureRevision,
    string SelectionId,
    string SelectionRevision,
    string DataSnapshotRevision);

/// <summary>
/// Typed aggregate output.
/// </summary>
public sealed record DashboardAggregateResult(
    DashboardMeasureScope Scope,
    long? SelectedRowCount,
    LegacyValue? Value);
