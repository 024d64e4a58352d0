/*
 * One job's report line; state, timestamps and progress stay null when the journal has no accepted
 * transition.
 */
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.JobInspection;

internal sealed record JobInspectionRow(
    Guid JobId,
    long CurrentRevision,
    JobState? RecordedState,
    DateTimeOffset? LastTransitionAtUtc,
    DateTimeOffset? LeaseExpiresAtUtc,
    JobProgress? LastProvenProgress,
    JobInspectionStatus Status,
    string Reason);
