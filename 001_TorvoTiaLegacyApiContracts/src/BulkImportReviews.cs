/*
 * Immutable records describe a bulk-import correction review: row references grouped into a hashed
 * set, per-row outcomes, and a result pairing the review with an optional diagnostic.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record BulkImportRowReference(string EvidenceSha256, int Position, int SourceRow);

public sealed record BulkImportCorrectionSet(ImmutableArray<BulkImportRowReference> Rows, string Sha256);

/// <summary>
/// Prepared and Rejected are both nullable, and the record itself enforces no rule between them.
/// </summary>
public sealed record BulkImportCorrectionOutcome(BulkImportRowReference Original, BulkImportPreparedRow? Prepared, BulkImportRejectedRow? Rejected);

public sealed record BulkImportCorrectionReview(string OriginalEvidenceSha256, string CorrectionSha256, BulkImportStatus Status, ImmutableArray<BulkImportPreparedRow> Rows, ImmutableArray<BulkImportRejectedRow> RejectedRows, ImmutableArray<BulkImportCorrectionOutcome> Outcomes);

public sealed record BulkImportCorrectionResult(BulkImportCorrectionReview Review, BulkImportDiagnostic? Diagnostic);
