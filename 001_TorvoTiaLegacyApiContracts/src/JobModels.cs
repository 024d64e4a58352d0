/*
 * Immutable records for job progress: row-level errors, the outcome of one batch spanning two
 * checkpoints, and a receipt combining job state, counts, errors, lease and result.
 */
using System;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record JobRowError(
    long RowNumber,
    string Code,
    string? FieldPointer = null,
    bool Retryable = false);

/// <summary>
/// Covers the range from the From checkpoint to the Through checkpoint, with its own committed
/// count and errors.
/// </summary>
public sealed record JobBatchOutcome(
    Guid OutcomeId,
    JobCheckpoint From,
    JobCheckpoint Through,
    long CommittedRows,
    ImmutableList<JobRowError> RowErrors);

public sealed record JobReceipt(
    Guid JobId,
    JobInput Input,
    long Revision,
    JobState State,
    JobCheckpoint Checkpoint,
    long CommittedRows,
    ImmutableList<JobRowError> RowErrors,
    JobLease? Lease = null,
    string? PauseReason = null,
    string? FailureCode = null,
    JobResultMetadata? Result = null)
{
    /// <summary>
    /// Computed from the checkpoint position on each read, so it always matches Checkpoint.
    /// </summary>
    public long ProcessedRows => Checkpoint.Position;
}
