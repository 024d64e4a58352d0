/*
 * Immutable records hold a conflict comparison of baseline, local and external snapshot pins,
 * listing field conflicts and record differences, and a result pairs that report with a
 * diagnostic.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeConflictReport(
    string RunId,
    ExchangeConflictProfile Profile,
    string PolicyRevision,
    ExchangeSnapshotPin Baseline,
    ExchangeSnapshotPin Local,
    ExchangeSnapshotPin External,
    ImmutableArray<ExchangeFieldConflict> Conflicts,
    ImmutableArray<ExchangeDifference> RecordDifferences)
{
    /// <summary>
    /// Computed rather than positional, so every report returns 1, including copies made with a
    /// with expression.
    /// </summary>
    public int FormatVersion => 1;
}

public sealed record ExchangeConflictResult(
    ExchangeConflictReport Report,
    ExchangeReconciliationDiagnostic Diagnostic);
