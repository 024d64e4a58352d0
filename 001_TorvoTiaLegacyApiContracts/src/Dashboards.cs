/*
 * Immutable records describe what a dashboard element showed: its selection and data snapshot
 * revision, its series and their points. A null drill-down level is left out of serialized JSON.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardResultScope(
    DashboardInteractionScope Selection,
    string DataSnapshotRevision);

public sealed record DashboardElementObservation(
    DashboardResultScope Scope,
    string ElementId,
    ImmutableArray<DashboardSeriesObservation> Series);

public sealed record DashboardSeriesObservation(
    string Id,
    ImmutableArray<DashboardPointObservation> Points)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DrillDownLevelId { get; init; }
}
