/*
 * Checks each job's journal against an independently supplied expected head, replays it and
 * classifies the job at the observation instant. Inspect indexes the expected heads by job ID. For
 * every journal it then requires a matching pinned head, restores the receipt through
 * JobReceiptLifecycle, keeps all journals to one input scope and asks Describe for a row. Any
 * inconsistency aborts the whole run with an InvalidDataException whose message starts with an
 * error code, so no partial report is returned.
 */
using System.Linq;

using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.JobInspection;

internal static class JobJournalInspection
{
    internal static JobInspectionReport Inspect(
        IReadOnlyList<JobReceiptJournal> journals,
        IReadOnlyList<JobJournalHead> expectedHeads,
        DateTimeOffset observedAtUtc)
    {
        var expected = new Dictionary<Guid, JobJournalHead>();
        for (var index = 0; index < expectedHeads.Count; index++)
        {
            var head = expectedHeads[index];
            if (head is null || !ValidHead(head))
            {
                throw new InvalidDataException(
                    $"INVALID_EXPECTED_HEAD: Expected head #{index + 1} needs a job ID, revision and lowercase SHA-256.");
            }

            // Record equality compares heads by value, so an identical head listed twice is
            // accepted; only differing heads for one job ID conflict.
            if (!expected.TryAdd(head.JobId, head) && expected[head.JobId] != head)
            {
                throw new InvalidDataException(
                    $"CONFLICTING_EXPECTED_HEADS: Multiple heads were supplied for job {head.JobId}.");
            }
        }

        var rows = new Dictionary<Guid, JobInspectionRow>();
        // The first receipt that carries an input sets the scope. Journals without a receipt or
        // input skip the scope check.
        string? expectedScopeIdentity = null;
        for (var journalIndex = 0; journalIndex < journals.Count; journalIndex++)
        {
            var journal = journals[journalIndex];
            if (journal is not { Head: { } suppliedHead, Entries: not null }
                || suppliedHead.JobId == Guid.Empty)
            {
                throw new InvalidDataException(
                    $"INVALID_JOURNAL: Journal #{journalIndex + 1} needs a head with a job ID and an entries array.");
            }

            if (!expected.TryGetValue(suppliedHead.JobId, out var pinnedHead))
            {
                throw new InvalidDataException(
                    $"MISSING_EXPECTED_HEAD: Supply an independent head for job {suppliedHead.JobId}.");
            }

            // The journal's own head must equal the pinned head in every field, including revision
            // and hash.
            if (suppliedHead != pinnedHead)
            {
                throw new InvalidDataException(
                    $"HEAD_MISMATCH: Journal #{journalIndex + 1} for job {suppliedHead.JobId} declares a different head.");
            }

            JobReceipt? receipt;
            // Restore failures thrown as ArgumentException become JOURNAL_RESTORE_FAILED; other
            // exception types propagate unchanged.
            try
            {
                // One more than the entry count, but at least 2: 0 entries give 2, and 3 entries
                // give 4.
                var capacity = Math.Max(2, journal.Entries.Count + 1);
                receipt = JobReceiptLifecycle.Restore(pinnedHead, journal.Entries, capacity)
                    .Read();
            }
            catch (ArgumentException)
            {
                throw new InvalidDataException(
                    $"JOURNAL_RESTORE_FAILED: Journal #{journalIndex + 1} for job {suppliedHead.JobId} cannot be replayed against its pinned head.");
            }

            if (receipt?.Input is { } input)
            {
                expectedScopeIdentity ??= input.Scope;
                // The comparison is ordinal, so scopes that differ only in letter case count as
                // mixed.
                if (!StringComparer.Ordinal.Equals(expectedScopeIdentity, input.Scope))
                {
                    throw new InvalidDataException(
                        $"MIXED_SCOPE: Journal #{journalIndex + 1} for job {suppliedHead.JobId} belongs to a different job scope.");
                }
            }

            // Only the first journal for a job ID produces a row. A later journal for the same job
            // is still validated and replayed, but TryAdd discards its row.
            rows.TryAdd(pinnedHead.JobId, Describe(journal, receipt, observedAtUtc));
        }

        // Every pinned head needs a journal, so an expected head with no journal fails here
        // instead of being dropped.
        foreach (var jobId in expected.Keys)
        {
            if (!rows.ContainsKey(jobId))
            {
                throw new InvalidDataException(
                    $"MISSING_JOURNAL: Supply the snapshot for pinned job {jobId}.");
            }
        }

        // Sorting by Guid makes the output order independent of the journal order.
        return new JobInspectionReport(
            observedAtUtc,
            rows.Values.OrderBy(row => row.JobId).ToArray());
    }

    /// <summary>
    /// Requires a non-negative revision, a non-empty job ID and exactly 64 lowercase hex digits; an
    /// uppercase hash fails.
    /// </summary>
    private static bool ValidHead(JobJournalHead head)
    {
        return head is not null
               && head.Revision >= 0
               && head.Sha256 is { Length: 64 }
               && head.JobId != Guid.Empty
               && head.Sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static JobInspectionRow Describe(
        JobReceiptJournal journal,
        JobReceipt? receipt,
        DateTimeOffset observedAtUtc)
    {
        // With no receipt, the row takes its job ID and revision from the head and leaves every
        // state field null.
        if (receipt is null)
        {
            return new JobInspectionRow(
                journal.Head.JobId,
                journal.Head.Revision,
                null,
                null,
                null,
                null,
                JobInspectionStatus.InsufficientEvidence,
                "No accepted job transition is recorded.");
        }

        JobProgress? progress = null;
        // Keeps the last Advance at or before the observation and stops at the first later entry.
        // Example: an Advance with ExpectedRevision 4 through position 120 gives progress revision
        // 5 with 120 processed rows.
        foreach (var entry in journal.Entries)
        {
            if (entry.EvaluatedAtUtc > observedAtUtc)
            {
                // The journal snapshot can contain later recordings. They have
                // not occurred from the supplied observer's perspective.
                break;
            }

            if (entry.Change.Action is JobAction.Advance advance)
            {
                progress = new JobProgress(
                    entry.Change.ExpectedRevision + 1,
                    entry.EvaluatedAtUtc,
                    advance.Outcome.Through.Position);
            }
        }

        // Taken from the final entry regardless of the observation instant, which is why the first
        // switch arm compares against it. A null State skips that arm and lands in the fallback.
        var lastTransitionAtUtc = journal.Entries[^1].EvaluatedAtUtc;
        // A Running state with no lease falls through to the InsufficientEvidence fallback. With a
        // lease, the expiry compared with the observation decides between Running and Stalled.
        var leaseExpiresAtUtc = receipt.Lease?.ExpiresAtUtc;
        // The later-transition arm must stay first, because the replayed state is then newer than
        // the observation. A lease counts as expired at its exact expiry instant. Every terminal
        // state (succeeded, succeeded with errors, failed, canceled) reports Completed.
        var (status, reason) = (receipt.State, observedAtUtc, lastTransitionAtUtc) switch
        {
            ({ } state, { } observed, { } lastTransition) when observed < lastTransition
                => (JobInspectionStatus.InsufficientEvidence,
                    "The pinned current revision contains a transition after the observation instant."),
            (JobState.Queued, _, _) => (JobInspectionStatus.Queued,
                "The journal records admission and the job is queued."),
            (JobState.Paused, _, _) => (JobInspectionStatus.Paused,
                "The journal records an intentional pause."),
            (JobState.Succeeded or JobState.Failed or JobState.Canceled or JobState.SucceededWithErrors,
                _, _) => (JobInspectionStatus.Completed,
                    "The journal records a terminal job state."),
            (JobState.Running, _, _) when leaseExpiresAtUtc is { } expiresAt
                => observedAtUtc >= expiresAt
                    ? (JobInspectionStatus.Stalled,
                        "The running lease has expired at the observation instant.")
                    : (JobInspectionStatus.Running,
                        "The running lease is still valid at the observation instant."),
            _ => (JobInspectionStatus.InsufficientEvidence,
                "The current state lacks usable lease evidence."),
        };

        // Unlike the no-receipt row, this row takes its job ID and revision from the replayed
        // receipt, not the head.
        return new JobInspectionRow(
            receipt.JobId,
            receipt.Revision,
            receipt.State,
            lastTransitionAtUtc,
            leaseExpiresAtUtc,
            progress,
            status,
            reason);
    }
}
