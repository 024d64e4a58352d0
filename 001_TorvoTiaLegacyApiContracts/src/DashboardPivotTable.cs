using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Public read-only view over a decoded two-axis pivot table.
/// </summary>
/// <param name="Scope">Result scope the table was read from.</param>
/// <param name="ElementId">Adjacent element id when present.</param>
/// <param name="RowSlots">Protocol-scoped row axis slots.</param>
/// <param name="ColumnSlots">Protocol-scoped column axis slots.</param>
/// <param name="MeasureSlots">Protocol-scoped measure slots and column subset indexes.</param>
/// <param name="Columns">Ordered column keys present in the table.</param>
/// <param name="Rows">Decoded row groups in row order.</param>
public sealed record DashboardPivotTable(
    DashboardResultScope Scope,
    string? ElementId,
    ImmutableArray<DashboardPivotAxisSlot> RowSlots,
    ImmutableArray<DashboardPivotAxisSlot> ColumnSlots,
    ImmutableArray<DashboardPivotMeasureSlot> MeasureSlots,
    ImmutableArray<DashboardPivotKey> Columns,
    ImmutableArray<DashboardPivotRow> Rows);
