/*
 * Immutable records for reading an ERP document: page evidence, a snapshot of header and lines
 * with its query revision, a diagnostic, and a read result.
 */
using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpDocumentPageEvidence(ErpDocumentPagePlan Plan, ErpDocumentScope Scope, QueryPage Page);

public sealed record ErpDocumentSnapshot(ErpDocumentScope Scope, LegacyRecord Header,
    IReadOnlyList<LegacyRecord> Lines, string QuerySnapshotRevision);

public sealed record ErpDocumentDiagnostic(ErpDocumentReadIssue Issue, int? RowIndex = null);

/// <summary>
/// Reader is nullable, so callers must check it before use.
/// </summary>
public sealed record ErpDocumentReadResult(
    ErpDocumentReader? Reader,
    ErpDocumentDiagnostic Diagnostic);
