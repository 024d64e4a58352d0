namespace TorvoTia.LegacyApi.Contracts;

using System.Collections.Immutable;

/// <summary>
/// Resolved dashboard definition. The current implementation resolves all elements, properties,
/// formatting rules, query slots, and interactions together with their declared revision.
/// </summary>
public sealed record ResolvedDashboardRevision(
    string Id,
    string Revision,
    string Name,
    ImmutableArray<ResolvedDashboardElement> Elements)
{
    /// <summary>
    /// Defaults to empty rather than default(ImmutableArray), so reading or enumerating it without
    /// an initializer does not throw. Record equality compares ImmutableArray by its underlying
    /// array reference, so equal contents in separate arrays still make revisions unequal.
    /// </summary>
    public ImmutableArray<ResolvedDashboardInteractionEdge> InteractionEdges { get; init; } = ImmutableArray<ResolvedDashboardInteractionEdge>.Empty;
}

/// <summary>Resolved chart/grid/list definition.</summary>
public sealed record ResolvedDashboardElement(
    string Id,
    DashboardElementSchema Schema,
    ImmutableArray<DashboardSetting> Properties,
    ImmutableArray<DashboardSetting> Formatting,
    ImmutableArray<ResolvedDashboardBinding> Bindings)
{
    public DashboardElementFilter? Filter { get; init; }
    /// <summary>
    /// Defaults to empty for the same reason; the same reference-based equality applies.
    /// </summary>
    public ImmutableArray<ResolvedDashboardDrillDownLevel> DrillDownLevels { get; init; } = ImmutableArray<ResolvedDashboardDrillDownLevel>.Empty;
}

/// <summary>Resolved drill-down level.</summary>
public sealed record ResolvedDashboardDrillDownLevel(string Id, ImmutableArray<ResolvedDashboardBinding> KeyBindings);

/// <summary>Resolved source to target interaction.</summary>
public sealed record ResolvedDashboardInteractionEdge(
    DashboardInteractionEdge Declaration,
    ResolvedDashboardElement Target,
    ResolvedDashboardBinding TargetBinding);

/// <summary>A Designer query slot bound to a class field, published attribute, or measure.</summary>
public sealed record ResolvedDashboardBinding(
    string Slot,
    LegacyFieldType Type,
    PublishedAttributeId? Attribute,
    ClassField? Field,
    DashboardMeasure? Measure)
{
    /// <summary>
    /// Only code in this assembly can set it, yet it still takes part in record equality.
    /// </summary>
    internal bool SupportsDateRange { get; init; }
}
