namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Issue codes for exporting a dashboard element's result to an XLSX workbook, with explicit values
/// 0 to 5.
/// </summary>
public enum DashboardElementXlsxIssue
{
    MissingResult = 0, ScopeMismatch = 1, UnknownElement = 2, InvalidResult = 3, WorkbookRejected = 4,
    InvalidChartBinding = 5
}
