/*
 * Immutable records that describe what deleting a root record would affect: blockers, references
 * to detach, cascaded records, and diagnostics, all tied to a snapshot pin.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Pairs each cascaded record with the references that led to it.
/// </summary>
public sealed record RecordDeletionCascade(
    RelationChangeRecord Record,
    ImmutableArray<RecordDeletionReference> DeclaredBy);

public sealed record RecordDeletionDiagnostic(
    RecordDeletionIssue Issue,
    RelationChangeRecord? Target = null,
    RelationChangeLink? Link = null);

public sealed record RecordDeletionImpactReport(
    RecordDeletionSnapshotPin Snapshot,
    RelationChangeRecord Root,
    ImmutableArray<RecordDeletionBlocker> Blockers,
    ImmutableArray<RecordDeletionReference> Detachments,
    ImmutableArray<RecordDeletionCascade> Cascades,
    ImmutableArray<RecordDeletionDiagnostic> Diagnostics)
{
    /// <summary>
    /// True only when no diagnostics were collected; a single diagnostic makes the report
    /// indeterminate.
    /// </summary>
    public bool IsDeterminate => Diagnostics.IsEmpty;
}
