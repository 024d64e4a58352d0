/*
 * Report root: the observation instant and one row per job, sorted by job ID.
 */
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.JobInspection;

internal sealed record JobInspectionReport(
    DateTimeOffset ObservedAtUtc,
    IReadOnlyList<JobInspectionRow> Jobs);
