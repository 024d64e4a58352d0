using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// The immutable dashboard source element, validated filter slot, and neutral condition contributed by one selection event.
/// </summary>
public sealed record DashboardCrossFilter(string SourceElementId, string SourceSlot, QueryCondition Condition);

/// <summary>
/// The complete effective filter state that should be applied after every linked-card contribution is recomputed.
/// </summary>
public sealed record DashboardElementFilterUpdate(string ElementId, DashboardElementFilter Baseline, ImmutableArray<DashboardCrossFilter> CrossFilters);

/// <summary>
/// A small value that identifies why a propagation pass cannot produce a trustworthy complete plan.
/// </summary>
public sealed record DashboardInteractionDiagnostic(
    DashboardInteractionIssue Issue,
    string Pointer,
    string? TargetElementId = null,
    SavedFilterValidation? FilterValidation = null);

/// <summary>
/// A coordinator result. Callers may present or query <see cref="Changes"/> only when <see cref="Diagnostic"/> is absent.
/// </summary>
public sealed record DashboardInteractionPlan(
    DashboardInteractionPlanner Planner,
    ImmutableArray<DashboardElementFilterUpdate> Changes,
    DashboardInteractionDiagnostic? Diagnostic);
