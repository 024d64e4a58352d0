/*
 * Immutable record for one revision of a named panel, holding its elements and interaction edges.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardPanelRevision(
    string Id,
    string Revision,
    string Name,
    ImmutableArray<DashboardElement> Elements)
{
    /// <summary>
    /// Empty by default so it enumerates safely when unset.
    /// </summary>
    public ImmutableArray<DashboardInteractionEdge> InteractionEdges { get; init; } = ImmutableArray<DashboardInteractionEdge>.Empty;
}
