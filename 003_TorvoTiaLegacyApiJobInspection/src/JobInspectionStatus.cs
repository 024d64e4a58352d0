/*
 * Per-job classification chosen by Describe, written to the report as camelCase strings.
 */
namespace TorvoTia.LegacyApi.JobInspection;

internal enum JobInspectionStatus
{
    Stalled,
    Running,
    Queued,
    Paused,
    Completed,
    InsufficientEvidence,
}
