/*
 * Immutable records that carry decisions into the journal and results back out; the journal relies
 * on their record value equality to detect replayed decisions and to compare pins and heads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// LineScope and LineKey are copied from a conflict where both are null or both are set.
/// </summary>
public sealed record ExchangeConflictDecisionSubject(
    ExchangeConflictDecisionTarget Target,
    ExchangeReconciliationKey DocumentKey,
    ExchangeReconciliationLineScope LineScope,
    ExchangeReconciliationKey LineKey,
    ExchangeReconciliationField Field,
    int? BaselineRecordId,
    int LocalRecordId,
    int ExternalRecordId);

public sealed record ExchangeConflictDecision(
    Guid JournalId,
    string DecisionId,
    int ExpectedRevision,
    ExchangeConflictDecisionTarget Target,
    string ReviewerReference,
    ExchangeConflictDecisionChoice Choice,
    string Reason,
    string? SupersedesDecisionId);

public sealed record ExchangeConflictDecisionEntry(
    int Revision,
    ExchangeConflictDecision Decision,
    ExchangeConflictDecisionSubject Subject);

/// <summary>
/// Sha256 is the lowercase hex digest of the capture bytes and Revision is their decision count.
/// </summary>
public sealed record ExchangeConflictJournalHead(Guid JournalId, int Revision, string Sha256);
public sealed record ExchangeConflictJournalCapture(ExchangeConflictJournalHead Head, byte[] Bytes);

public sealed record ExchangeConflictJournalOpen(
    ExchangeConflictDecisionJournal? Journal,
    ExchangeProjectionDiagnostic Diagnostic);
