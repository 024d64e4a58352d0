/*
 * Immutable record pairing a report run scope and dataset identity with the rows captured for
 * them.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ReportDatasetSnapshot(
    ReportRunScope Scope,
    string DatasetId,
    int ClassId,
    ImmutableArray<LegacyRecord> Rows)
{
    public DateTimeOffset? SnapshotAtUtc { get; init; }
}
