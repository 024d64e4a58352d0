
/*
 * Result records for filling an XLSX template: optional workbook bytes plus a diagnostic that can
 * locate an issue.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record XlsxTemplateFillResult(
    byte[]? Xlsx,
    XlsxTemplateDiagnostic Diagnostic
)
{
    /// <summary>
    /// True exactly when workbook bytes were produced; null Xlsx gives false.
    /// </summary>
    public bool RequiresRecalculation => Xlsx is not null;
}

public sealed record XlsxTemplateDiagnostic(
    XlsxTemplateIssue Issue,
    string? SheetName = null,
    int? Row = null,
    int? Column = null,
    int? AttributeId = null,
    XlsxImportIssue? PublicationIssue = null,
    XlsxExportIssue? ValueIssue = null
);
