/*
 * Immutable records describe a job change guarded by an expected revision and an idempotency key,
 * its result, and a journal of timestamped changes under a head holding a revision and SHA-256
 * string.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record JobChange(
    Guid JobId,
    long ExpectedRevision,
    string IdempotencyKey,
    JobAction Action);

/// <summary>
/// Receipt is null unless the caller supplies one.
/// </summary>
public sealed record JobChangeResult(
    JobChangeStatus Status,
    JobReceipt? Receipt = null);

public sealed record JobJournalEntry(
    JobChange Change,
    DateTimeOffset EvaluatedAtUtc);

public sealed record JobJournalHead(
    Guid JobId,
    long Revision,
    string Sha256);

public sealed record JobReceiptJournal(
    JobJournalHead Head,
    ImmutableList<JobJournalEntry> Entries);
