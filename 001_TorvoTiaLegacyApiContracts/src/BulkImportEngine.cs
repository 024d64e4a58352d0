using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// A source row rejected before it reached a durable publication transaction,
/// with the diagnostics gathered while it was turned into a normalised row.
/// </summary>
/// <param name="SourceRow">1-based source row number; the header is row 0.</param>
/// <param name="Error">Why the row was rejected.</param>
/// <param name="Diagnostics">
/// The per-column diagnostics recorded for the row. May be empty when the row
/// was rejected before any column was normalised (for example on duplicate
/// keys), and is never null.
/// </param>
public sealed record BulkImportRejectedRow(
    int SourceRow,
    JobRowError Error,
    ImmutableArray<BulkImportDiagnostic> Diagnostics);

/// <summary>
/// A resumable position within the engine's source: how far preparation has
/// already been carried. The fence is the owning job's integrity state; there
/// is no count of drained rows because nothing keeps a file handle parked.
/// </summary>
public sealed record BulkImportCheckpoint(JobCheckpoint Progress, int PreparedRows)
{
    /// <summary>No row has been prepared through.</summary>
    public static BulkImportCheckpoint Initial { get; } = new(JobCheckpoint.Initial, 0);
}

/// <summary>
/// The next bounded set of storage-shaped rows the engine may prepare for the
/// publication tail, with the normalisation failures it produced along the
/// way. Failures ride beside the prepared rows so a caller counts them once,
/// when Submit seals them, rather than again when a consumer publishes the
/// page.
/// </summary>
/// <param name="Status">
/// Ready, with both boundaries advanced, or Cancelled. A Ready page whose
/// boundaries did not move means the source has no more rows.
/// </param>
/// <param name="Checkpoint">The boundaries as they stand after this page.</param>
/// <param name="Rows">The prepared rows, in source order, within the ask.</param>
/// <param name="RejectedRows">Normalisation failures met while preparing them.</param>
public sealed record BulkImportPage(
    BulkImportStatus Status,
    BulkImportCheckpoint Checkpoint,
    ImmutableArray<BulkImportPreparedRow> Rows,
    ImmutableArray<BulkImportRejectedRow> RejectedRows);
