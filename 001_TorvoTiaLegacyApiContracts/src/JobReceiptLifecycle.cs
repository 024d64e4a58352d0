/*
 * Tracks one job's lifecycle as an append-only journal of accepted changes, with the latest
 * receipt derived from those changes. Apply runs each change under one lock through fixed gates:
 * job identity, request shape, idempotency replay, expected revision and clock order. Only then
 * does Evaluate dispatch on the current state to Acquire, RecordOutcome, Pause or Finish. An
 * accepted change appends an entry, remembers its idempotency key with the stored receipt and, for
 * batches, the outcome identifier. Capture hashes the journal into a head, and Restore rebuilds a
 * lifecycle by replaying entries through Apply and comparing heads.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

// Receipt-first job rule. The caller reads the current lease, records exactly one contiguous
// completed batch (which may contain acknowledged row errors) with its fence and outcome
// identifier, and every change names the revision it expects. Each change is evaluated at a
// UTC timestamp that never goes back. A fence is valid only before its expiry instant.
// Recorded batches never move the checkpoint backwards. Resume works both after a pause and
// after the durable lease has expired.
public sealed class JobReceiptLifecycle
{
    private readonly Guid _jobId;
    private readonly int _capacity;
    /// <summary>
    /// Latest accepted receipt; it stays null until an Enqueue is applied.
    /// </summary>
    private JobReceipt? _receipt;
    private readonly object _gate = new();
    /// <summary>
    /// Maps each accepted idempotency key to its change and the receipt stored at that moment, so a
    /// replay returns that earlier receipt rather than the current one.
    /// </summary>
    private readonly Dictionary<string, (JobChange Change, JobReceipt Receipt)> _applied =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Every batch outcome identifier accepted for this job; entries are never removed, so an
    /// identifier can be used once per job.
    /// </summary>
    private readonly HashSet<Guid> _outcomes = [];
    /// <summary>
    /// The entry count is the current revision; being immutable, a captured list keeps its contents
    /// while later Apply calls replace the field.
    /// </summary>
    private ImmutableList<JobJournalEntry> _entries = [];

    public JobReceiptLifecycle(Guid jobId, int transitionCapacity)
    {
        if (jobId == Guid.Empty) throw new ArgumentException("A job identity is required.", nameof(jobId));

        // Two slots are the minimum: one for Enqueue and the last, which is reserved for a
        // terminal state.
        ArgumentOutOfRangeException.ThrowIfLessThan(transitionCapacity, 2);
        _jobId = jobId;
        _capacity = transitionCapacity;
    }

    public JobReceipt? Read()
    {
        lock (_gate) return _receipt;
    }

    public JobChangeResult Apply(JobChange change, DateTimeOffset evaluatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(change);

        lock (_gate)
        {
            if (change.JobId != _jobId) return new(JobChangeStatus.WrongJob, null);

            if (!IsText(change.IdempotencyKey) || change.Action is null || change.ExpectedRevision < 0)
                return new(JobChangeStatus.InvalidRequest, null);

            // Replay is checked before the revision gate, so a retried change still gets its
            // receipt after later changes raised the revision; the same key with a different
            // revision or action is a conflict.
            if (_applied.TryGetValue(change.IdempotencyKey, out var previous))
                return change.ExpectedRevision == previous.Change.ExpectedRevision &&
                       SameAction(previous.Change.Action, change.Action)
                    ? new(JobChangeStatus.Replayed, previous.Receipt)
                    : new(JobChangeStatus.IdempotencyConflict, null);

            // ExpectedRevision must equal the number of accepted entries; after Enqueue and Start
            // it must be 2.
            if (change.ExpectedRevision != _entries.Count) return new(JobChangeStatus.StaleRevision, null);

            // Timestamps must carry a zero offset and may equal, but not precede, the last entry's
            // time.
            if (evaluatedAtUtc.Offset != TimeSpan.Zero ||
                (_entries.Count > 0 && evaluatedAtUtc < _entries[^1].EvaluatedAtUtc))
                return new(JobChangeStatus.InvalidRequest, null);

            var result = Evaluate(change.Action, evaluatedAtUtc);
            // A rejection from Evaluate carries no receipt and returns here, so nothing is
            // recorded.
            if (result.Receipt is not { } candidate) return result;

            // The final slot only takes a terminal receipt: with capacity 5 and four entries, only
            // a Finish or Cancel fits, so the journal cannot fill up while the job is still open.
            if (_entries.Count >= _capacity ||
                _entries.Count == _capacity - 1 && !IsTerminal(candidate.State))
                return new(JobChangeStatus.CapacityExceeded, null);

            // Candidates keep the previous receipt's Revision; the stored copy gets the new entry
            // count, so the Enqueue receipt has revision 1.
            var stored = candidate with { Revision = _entries.Count + 1L };

            _entries = _entries.Add(new(change, evaluatedAtUtc));
            _applied.Add(change.IdempotencyKey, (change, stored));

            // The outcome identifier is recorded only after every check has passed, so a rejected
            // batch can be sent again with the same identifier.
            if (change.Action is JobAction.Advance completed) _outcomes.Add(completed.Outcome.OutcomeId);
            _receipt = stored;
            return new(JobChangeStatus.Applied, stored);
        }
    }

    public JobReceiptJournal Capture()
    {
        var entries = CaptureEntries();
        return new(Head(entries), entries);
    }

    internal ImmutableList<JobJournalEntry> CaptureEntries() { lock (_gate) return _entries; }

    public static JobReceiptLifecycle Restore(
        JobJournalHead expectedHead, ImmutableList<JobJournalEntry> entries, int transitionCapacity)
    {
        ArgumentNullException.ThrowIfNull(expectedHead);
        ArgumentNullException.ThrowIfNull(entries);
        // Checked before any replay, so an oversized journal fails without evaluating entries.
        if (expectedHead.Revision != entries.Count || entries.Count > transitionCapacity)
            throw new ArgumentException("The journal length differs from the expected head or exceeds capacity.",
                nameof(entries));

        // Replaying through Apply re-runs every gate, including revision, clock order and
        // capacity, so each stored change must be accepted in sequence.
        var lifecycle = new JobReceiptLifecycle(expectedHead.JobId, transitionCapacity);

        foreach (var entry in entries)
        {
            if (entry?.Change is null || lifecycle.Apply(entry.Change, entry.EvaluatedAtUtc).Status != JobChangeStatus.Applied)
                throw new ArgumentException("The journal contains an unaccepted transition.", nameof(entries));
        }

        // Record equality compares job id, entry count and hash together; the hash covers the
        // serialized entries, so any change to an entry alters it.
        if (lifecycle.Head(entries) != expectedHead)
            throw new ArgumentException("The journal differs from the expected head.", nameof(entries));
        return lifecycle;
    }

    private JobJournalHead Head(ImmutableList<JobJournalEntry> entries)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(entries);
        // Lowercase hex gives the same 64-character format that IsSha256 accepts.
        return new(_jobId, entries.Count, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    private JobChangeResult Evaluate(JobAction action, DateTimeOffset now)
    {
        var current = _receipt;

        // Only Enqueue can create the receipt; it starts Queued at the initial checkpoint with
        // revision 0, no committed rows and no row errors.
        if (current is null)
        {
            if (action is not JobAction.Enqueue enqueue) return new(JobChangeStatus.InvalidTransition, null);
            if (!ValidInput(enqueue.Input)) return new(JobChangeStatus.InvalidEvidence, null);

            return new(JobChangeStatus.Applied, new JobReceipt(
                _jobId, enqueue.Input, 0, JobState.Queued, JobCheckpoint.Initial,
                0, [], null, null, null, null));
        }

        // Terminal states accept no further action, not even Cancel.
        if (IsTerminal(current.State)) return new(JobChangeStatus.InvalidTransition, null);

        // Resume is allowed from Paused or from any state whose lease has expired, so a Running
        // job can be taken over once its lease lapses. Cancel works from any open state and drops
        // the lease and pause reason.
        return action switch
        {
            JobAction.Start start when current.State is JobState.Queued => Acquire(
                current, start.Checkpoint, start.LeaseExpiresAtUtc, now),
            JobAction.Resume resume when
                current.State == JobState.Paused || current.Lease is { } held && now >= held.ExpiresAtUtc =>
                Acquire(current, resume.Checkpoint, resume.LeaseExpiresAtUtc, now),
            JobAction.Advance advance when current.State == JobState.Running => RecordOutcome(
                current, advance, now),
            JobAction.Pause pause when current.State == JobState.Running => Pause(current, pause, now),
            JobAction.Finish finish when current.State == JobState.Running => Finish(current, finish, now),
            JobAction.Cancel => new(JobChangeStatus.Applied, current with
            {
                State = JobState.Canceled,
                Lease = null,
                PauseReason = null
            }),
            _ => new(JobChangeStatus.InvalidTransition, null)
        };
    }

    private static JobChangeResult Acquire(
        JobReceipt receipt, JobCheckpoint checkpoint, DateTimeOffset expiresAtUtc, DateTimeOffset now)
    {
        // The caller must name the exact current checkpoint, so a lease cannot be taken against a
        // stale position.
        if (checkpoint != receipt.Checkpoint) return new(JobChangeStatus.CheckpointMismatch, null);

        if (expiresAtUtc.Offset != TimeSpan.Zero || expiresAtUtc <= now)
            return new(JobChangeStatus.InvalidEvidence, null);

        // The fence is the previous revision plus one, which equals the revision the stored
        // receipt will get: Enqueue is revision 1, Start gives fence 2 at revision 2. A later
        // Resume issues a new fence, so the old holder fails HoldsLease.
        return new(JobChangeStatus.Applied, receipt with
        {
            State = JobState.Running,
            Lease = new(receipt.Revision + 1, expiresAtUtc),
            PauseReason = null
        });
    }

    private JobChangeResult RecordOutcome(
        JobReceipt receipt, JobAction.Advance advance, DateTimeOffset now)
    {
        if (!HoldsLease(receipt, advance.Fence, now)) return new(JobChangeStatus.LeaseLost, null);

        var outcome = advance.Outcome;
        if (outcome is null || outcome.OutcomeId == Guid.Empty)
            return new(JobChangeStatus.InvalidEvidence, null);

        if (_outcomes.Contains(outcome.OutcomeId))
            return new(JobChangeStatus.DuplicateOutcome, null);

        // Each batch must start at the current checkpoint, which keeps recorded batches
        // contiguous.
        if (outcome.From != receipt.Checkpoint) return new(JobChangeStatus.CheckpointMismatch, null);
        if (!ValidOutcome(outcome, receipt.Input.TotalRows)) return new(JobChangeStatus.InvalidEvidence, null);

        return new(JobChangeStatus.Applied, receipt with
        {
            Checkpoint = outcome.Through,
            CommittedRows = receipt.CommittedRows + outcome.CommittedRows,
            RowErrors = receipt.RowErrors.AddRange(outcome.RowErrors)
        });
    }

    private static JobChangeResult Pause(
        JobReceipt receipt, JobAction.Pause pause, DateTimeOffset now)
    {
        // Pause keeps the checkpoint and clears the lease, so a later Resume must present the same
        // checkpoint.
        if (!HoldsLease(receipt, pause.Fence, now)) return new(JobChangeStatus.LeaseLost, null);

        if (pause.Checkpoint != receipt.Checkpoint) return new(JobChangeStatus.CheckpointMismatch, null);

        if (!IsText(pause.Reason)) return new(JobChangeStatus.InvalidEvidence, null);

        return new(JobChangeStatus.Applied, receipt with
        {
            State = JobState.Paused,
            Lease = null,
            PauseReason = pause.Reason
        });
    }

    private static JobChangeResult Finish(
        JobReceipt receipt, JobAction.Finish finish, DateTimeOffset now)
    {
        if (!HoldsLease(receipt, finish.Fence, now)) return new(JobChangeStatus.LeaseLost, null);

        if (finish.Checkpoint != receipt.Checkpoint) return new(JobChangeStatus.CheckpointMismatch, null);

        // Without a failure code every row must have been processed; with one, the code must be text.
        if (finish.FailureCode is null
            ? receipt.ProcessedRows != receipt.Input.TotalRows
            : !IsText(finish.FailureCode))
            return new(JobChangeStatus.InvalidEvidence, null);

        // With no failure code and no row errors the job succeeds; otherwise any committed row
        // gives SucceededWithErrors. A failure code with zero committed rows gives Failed.
        var state = finish.FailureCode is null && receipt.RowErrors.IsEmpty
            ? JobState.Succeeded
            : receipt.CommittedRows > 0
                ? JobState.SucceededWithErrors
                : JobState.Failed;

        // A result may only be attached to a state other than Failed and must carry an artifact
        // id, a non-negative length and a lowercase SHA-256.
        if (finish.Result is { } result && (
            state == JobState.Failed || !IsText(result.ArtifactId) ||
            result.ByteLength < 0 || !IsSha256(result.Sha256)))
            return new(JobChangeStatus.InvalidEvidence, null);

        return new(JobChangeStatus.Applied, receipt with
        {
            State = state,
            Lease = null,
            Result = finish.Result,
            FailureCode = finish.FailureCode
        });
    }

    /// <summary>
    /// The lease is held strictly before its expiry; at the exact expiry instant it is lost, the
    /// same instant from which Resume is allowed.
    /// </summary>
    private static bool HoldsLease(JobReceipt receipt, long fence, DateTimeOffset now) =>
        receipt.Lease is { } lease && lease.Fence == fence && now < lease.ExpiresAtUtc;

    private static bool ValidInput(JobInput input) =>
        input is not null && input.TotalRows >= 0 && IsText(input.Scope) &&
        IsText(input.SourceRevision) && IsSha256(input.Sha256);

    private static bool ValidOutcome(JobBatchOutcome outcome, long totalRows)
    {
        // Example: From 10 and Through 15 means 5 processed rows; with errors on rows 12 and 14,
        // CommittedRows must be 3.
        if (outcome.Through is not { } through ||
            through.Position <= outcome.From.Position || through.Position > totalRows ||
            !IsText(through.ContinuationToken) ||
            outcome.RowErrors is not { } errors)
            return false;

        long processed = through.Position - outcome.From.Position;

        if (errors.Count > processed || outcome.CommittedRows != processed - errors.Count)
            return false;

        long previous = outcome.From.Position;

        foreach (var error in errors)
        {
            // Error row numbers must strictly increase within the range after From up to Through.
            // A field pointer, when present, must start with '/'.
            if (error is null || error.RowNumber <= previous || error.RowNumber > through.Position ||
                !IsText(error.Code) ||
                error.FieldPointer is not null &&
                (!IsText(error.FieldPointer) || error.FieldPointer[0] != '/'))
                return false;

            previous = error.RowNumber;
        }

        return true;
    }

    /// <summary>
    /// Start and Resume compare expiry with EqualsExact, so the offset must match too. Advance
    /// compares field by field and row errors in order, and other actions use record equality.
    /// </summary>
    private static bool SameAction(JobAction accepted, JobAction incoming) => (accepted, incoming) switch
    {
        (JobAction.Start a, JobAction.Start i) =>
            a.Checkpoint == i.Checkpoint && a.LeaseExpiresAtUtc.EqualsExact(i.LeaseExpiresAtUtc),
        (JobAction.Resume a, JobAction.Resume i) =>
            a.Checkpoint == i.Checkpoint && a.LeaseExpiresAtUtc.EqualsExact(i.LeaseExpiresAtUtc),
        (JobAction.Advance a, JobAction.Advance i) when
            i.Outcome is not null && i.Outcome.RowErrors is not null =>
            a.Fence == i.Fence &&
            a.Outcome.OutcomeId == i.Outcome.OutcomeId &&
            a.Outcome.From == i.Outcome.From &&
            a.Outcome.Through == i.Outcome.Through &&
            a.Outcome.CommittedRows == i.Outcome.CommittedRows &&
            a.Outcome.RowErrors.SequenceEqual(i.Outcome.RowErrors),
        _ => accepted == incoming
    };

    private static bool IsTerminal(JobState state) => state is
        JobState.Succeeded or JobState.SucceededWithErrors or
        JobState.Failed or JobState.Canceled;

    private static bool IsSha256(string? text) =>
        text is { Length: 64 } && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    // The receipt must be serializable; unpaired surrogates cannot round-trip as System.Text.Json input.
    private static bool IsText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;

        for (var index = 0; index < text.Length; index++)
        {
            if (!char.IsSurrogate(text[index])) continue;
            if (!char.IsSurrogatePair(text, index)) return false;
            // Skips the low half of a valid pair so that it is not tested again as a lone
            // surrogate.
            index++;
        }

        return true;
    }
}
