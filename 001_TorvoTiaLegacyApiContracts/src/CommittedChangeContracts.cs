/*
 * Immutable records describe committed-change reads for one class: a scope pinned to a
 * publication, snapshot revision, start position and field list; snapshots and pages of per-record
 * changes between string positions; a sorted view; and a read result holding a nullable reader and
 * a nullable diagnostic.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CommittedChangeScope(
    ExchangePublicationPin Publication,
    int ClassId,
    string SnapshotRevision,
    string StartPosition,
    ImmutableArray<string> Fields);

public sealed record CommittedChangeSnapshot(
    CommittedChangeScope Scope,
    bool IsComplete,
    ImmutableArray<LegacyRecord> Records);

public sealed record CommittedRecordChange(
    string FromPosition,
    string ToPosition,
    CommittedRecordChangeKind Kind,
    LegacyRecord Record);

public sealed record CommittedChangePage(
    CommittedChangeScope Scope,
    string FromPosition,
    string ToPosition,
    bool IsComplete,
    ImmutableArray<CommittedRecordChange> Changes);

/// <summary>
/// Both maps are sorted by int key, and nothing here stops one key from appearing in both Records
/// and Deletions.
/// </summary>
public sealed record CommittedChangeView(
    string Position,
    ImmutableSortedDictionary<int, LegacyRecord> Records,
    ImmutableSortedDictionary<int, string> Deletions);

public sealed record CommittedChangeDiagnostic(
    string Code,
    string Pointer);

public sealed record CommittedChangeReadResult(
    CommittedChangeReader? Reader,
    CommittedChangeDiagnostic? Diagnostic,
    bool IsReplay = false);
