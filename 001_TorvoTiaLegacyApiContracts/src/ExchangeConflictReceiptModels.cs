using System;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Identifies the receipt expected for one diverged snapshot side.</summary>
public sealed record ExchangeConflictReceiptPin(
    string ReceiptId,
    ExchangeConflictReceiptSide Side,
    ExchangeConflictProfile Profile,
    ExchangeSnapshotPin Snapshot,
    string Sha256);

/// <summary>Pairs exact receipt bytes with the caller-supplied pin that selected them.</summary>
public sealed record ExchangeConflictSourceReceipt(
    ExchangeConflictReceiptPin Pin,
    ReadOnlyMemory<byte> Content);

/// <summary>Carries the exact report and receipt identities selected for one decision.</summary>
public sealed record ExchangeConflictJournalEvidence(
    ExchangeConflictReportPin Report,
    ExchangeConflictReceiptPin LocalReceipt,
    ExchangeConflictReceiptPin ExternalReceipt);

/// <summary>Names the one conflict selected from an inspected report.</summary>
public sealed record ExchangeConflictDecisionTarget(string ReportSha256, int ConflictIndex);
