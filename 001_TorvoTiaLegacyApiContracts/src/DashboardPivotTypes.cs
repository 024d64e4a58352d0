/*
 * Immutable records for a dashboard pivot: a layout naming row, column and measure slots, typed
 * slot definitions, and result rows pairing a key of values with cells of aggregate results.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardPivotLayout(string ElementId, ImmutableArray<string> RowSlots, ImmutableArray<string> ColumnSlots, ImmutableArray<string> MeasureSlots);

public sealed record DashboardPivotAxisSlot(string Slot, PublishedAttributeId Attribute, LegacyFieldType Type, bool Nullable);

public sealed record DashboardPivotMeasureSlot(string Slot, string MeasureId, string MeasureRevision, LegacyFieldType Type, DashboardDecimalPrecision Precision);

public sealed record DashboardPivotKey(ImmutableArray<LegacyValue> Values);

public sealed record DashboardPivotCell(ImmutableArray<DashboardAggregateResult> Measures);

/// <summary>
/// Cells sit in a sorted dictionary, so enumeration yields them in ascending integer key order.
/// </summary>
public sealed record DashboardPivotRow(DashboardPivotKey Key, ImmutableSortedDictionary<int, DashboardPivotCell> Cells);
