/*
 * Holds exported workbook bytes alongside optional pivot and workbook diagnostics.
 */
namespace TorvoTia.LegacyApi.Contracts;
public sealed record DashboardPivotXlsxResult(byte[]? Xlsx, DashboardPivotDiagnostic? PivotDiagnostic,
                                              XlsxExportDiagnostic? WorkbookDiagnostic);
