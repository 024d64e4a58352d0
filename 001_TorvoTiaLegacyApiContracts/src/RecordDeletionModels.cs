/*
 * Immutable records describe a record-deletion check. A snapshot pin ties a relation-change scope
 * to a revision. Observations record a target, a link, a declaration revision and the source
 * records seen under that pin. Blockers pair a source–link–target reference with a reason.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record RecordDeletionSnapshotPin(RelationChangeScope Scope, string SnapshotRevision);

public sealed record RecordDeletionObservation(
    RecordDeletionSnapshotPin Snapshot,
    RelationChangeRecord Target,
    RelationChangeLink Link,
    string DeclarationRevision,
    ImmutableArray<RelationChangeRecord> Sources,
    bool IsComplete);

public sealed record RecordDeletionSnapshot(
    RecordDeletionSnapshotPin Pin,
    ImmutableArray<RelationChangeDeclaration> Declarations,
    ImmutableArray<RecordDeletionObservation> Observations);

public sealed record RecordDeletionReference(
    RelationChangeRecord Source,
    RelationChangeLink Link,
    RelationChangeRecord Target);

public sealed record RecordDeletionBlocker(
    RecordDeletionReference Reference,
    RecordDeletionBlockReason Reason);
