/*
 * Carries either a replica or a diagnostic, plus a flag for replayed input.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CommittedChangeReplicaResult(
    CommittedChangeReplica? Replica, CommittedChangeDiagnostic? Diagnostic,
    bool IsReplay = false);
