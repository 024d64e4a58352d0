using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Trusted request for checked XLSX formula recalculation.</summary>
public sealed record XlsxRecalculationRequest(
    string Profile,
    string TrustedInputSha256,
    string EngineName,
    string EngineVersion,
    ImmutableArray<XlsxFormulaExpectation> ExpectedFormulas,
    bool RequirePdf = false);

/// <summary>Expected semantic value of one formula cell.</summary>
public sealed record XlsxFormulaExpectation(
    string SheetName,
    string Cell,
    LegacyFieldType Type,
    LegacyValue Value);

/// <summary>Provenance and hashes captured from a recalculation run.</summary>
public sealed record XlsxRecalculationEvidence(
    string EngineName,
    string EngineVersion,
    string InputSha256,
    string OutputSha256,
    string? PdfSha256 = null,
    string? PdfSourceWorkbookSha256 = null);

/// <summary>Recalculation diagnostic safe to log or return at an API boundary.</summary>
public sealed record XlsxRecalculationDiagnostic(
    XlsxRecalculationIssue Issue,
    string? SheetName = null,
    string? Cell = null);

/// <summary>Reviewed formula cell with its expected and cached value.</summary>
public sealed record XlsxReviewedFormula(
    string SheetName,
    string Cell,
    string Formula,
    LegacyFieldType Type,
    LegacyValue Expected,
    LegacyValue Cached);
