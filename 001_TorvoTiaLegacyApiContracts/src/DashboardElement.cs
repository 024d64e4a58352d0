/*
 * Immutable record for one dashboard element: id, kind, property and formatting settings and
 * bindings, plus an optional filter and drill-down levels.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardElement(
    string Id,
    string Kind,
    ImmutableArray<DashboardSetting> Properties,
    ImmutableArray<DashboardSetting> Formatting,
    ImmutableArray<DashboardElementBinding> Bindings)
{
    public DashboardElementFilter? Filter { get; init; }

    /// <summary>
    /// Starts as an empty array rather than a default ImmutableArray, which throws on enumeration.
    /// </summary>
    public ImmutableArray<DashboardDrillDownLevel> DrillDownLevels { get; init; } = ImmutableArray<DashboardDrillDownLevel>.Empty;
}
