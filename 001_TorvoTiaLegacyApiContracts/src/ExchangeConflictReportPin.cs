namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Specifies the exact conflict-report bytes to inspect before decision.</summary>
public sealed record ExchangeConflictReportPin(
    string RunId,
    ExchangeConflictProfile Profile,
    string PolicyRevision,
    ExchangeSnapshotPin Baseline,
    ExchangeSnapshotPin Local,
    ExchangeSnapshotPin External,
    string Sha256);
