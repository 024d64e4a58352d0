/*
 * Fifteen members, not alphabetical, numbered by position from ArtifactLimitExceeded as 0;
 * XlsxTemplateFill raises the request, workbook, sheet, formula and value codes.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum XlsxRecalculationIssue
{
    ArtifactLimitExceeded,
    InputIdentityMismatch,
    InvalidEvidence,
    InvalidPdf,
    InvalidRequest,
    OutputIdentityMismatch,
    PdfEvidenceRequired,
    PdfIdentityMismatch,
    PdfRequired,
    InvalidWorkbook,
    SheetNotFound,
    FormulaNotFound,
    FormulaChanged,
    SheetsChanged,
    ValueMismatch
}
