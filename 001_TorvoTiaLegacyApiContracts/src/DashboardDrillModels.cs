/*
 * Immutable records describe a dashboard drill-down: the chosen point, the selection tying it to a
 * result, the per-level keys, the planned next level, and the resulting path and navigation.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardDrillDownPoint(
    string ElementId,
    string SeriesId,
    int PointIndex,
    string LevelId);

public sealed record DashboardDrillDownSelection(
    DashboardResult Result,
    DashboardDrillDownPoint Point);

/// <summary>
/// One key records the value taken at a level together with the binding it came from.
/// </summary>
public sealed record DashboardDrillDownKey(
    string LevelId,
    ResolvedDashboardBinding Binding,
    LegacyValue Value);

public sealed record DashboardDrillDownPlan(
    DashboardResultScope Scope,
    DashboardDrillDownPoint Point,
    ResolvedDashboardDrillDownLevel NextLevel,
    ImmutableArray<DashboardDrillDownKey> Keys);

/// <summary>
/// Keeps the element's baseline filter apart from the cross filters.
/// </summary>
public sealed record DashboardDrillPath(
    DashboardInteractionScope Scope,
    string ElementId,
    ResolvedDashboardDrillDownLevel Level,
    ImmutableArray<DashboardDrillDownKey> Keys,
    DashboardElementFilter Baseline,
    ImmutableArray<DashboardCrossFilter> CrossFilters);

public sealed record DashboardDrillNavigation(
    DashboardInteractionPlanner Planner,
    DashboardDrillPath Path,
    DashboardDrillDownDiagnostic Diagnostic);
