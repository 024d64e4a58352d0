using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Members start at 1, so a default value of 0 names no issue.
/// </summary>
public enum ErpDocumentReadIssue
{
    HeaderMissing = 1,
    DuplicateHeader = 2,
    LineMissing = 3,
    OrphanLine = 4,
    QueryIncompatible = 5,
    TruncationRisk = 6,
    Timeout = 7
}

public sealed record ErpDocumentPageEvidence(ErpDocumentPagePlan Plan, ErpDocumentScope Scope, QueryPage Page);

public sealed record ErpDocumentSnapshot(ErpDocumentScope Scope, LegacyRecord Header,
    IReadOnlyList<LegacyRecord> Lines, string QuerySnapshotRevision);

/// <summary>
/// RowIndex stays null when the row concerned is not known.
/// </summary>
public sealed record ErpDocumentDiagnostic(ErpDocumentReadIssue Issue, int? RowIndex = null);

public sealed record ErpDocumentReadResult(
    ErpDocumentReader? Reader,
    ErpDocumentDiagnostic Diagnostic);
