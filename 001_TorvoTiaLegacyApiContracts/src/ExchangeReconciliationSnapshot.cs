/*
 * Records pin a snapshot to a publication and revision, carry a snapshot with its completeness
 * flag and documents, and hold a diagnostic's issue, code and pointer.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeSnapshotPin(
    ExchangePublicationPin Publication,
    string SnapshotRevision);

public sealed record ExchangeReconciliationSnapshot(
    ExchangeSnapshotPin Pin,
    bool IsComplete,
    ImmutableArray<ExchangeSourceDocument> Documents);

public sealed record ExchangeReconciliationDiagnostic(
    ExchangeReconciliationIssue Issue,
    string Code,
    string Pointer);
