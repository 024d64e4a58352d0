/*
 * Declares records for exporting a dashboard element to XLSX: a diagnostic, a result holding
 * nullable workbook bytes plus nullable diagnostic, and chart slot layout.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record DashboardElementXlsxDiagnostic(
    DashboardElementXlsxIssue Issue,
    string Pointer,
    DashboardResultDiagnostic? ResultDiagnostic = null,
    XlsxExportDiagnostic? WorkbookDiagnostic = null);

public sealed record DashboardElementXlsxResult(
    byte[]? Xlsx,
    DashboardElementXlsxDiagnostic? Diagnostic);

public sealed record DashboardElementXlsxChart(
    string CategorySlot,
    ImmutableArray<string> ValueSlots);
