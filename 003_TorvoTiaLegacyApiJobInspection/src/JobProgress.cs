/*
 * The last Advance up to the observation: the revision it produced, when it was recorded, and the
 * position it reached.
 */
using System.Text.Json.Serialization;

using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.JobInspection;

internal sealed record JobProgress(
    long Revision,
    DateTimeOffset RecordedAtUtc,
    long ProcessedRows);
