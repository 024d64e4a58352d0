namespace TorvoTia.LegacyApi.Contracts;

public sealed record XlsxExportDiagnostic(
    XlsxExportIssue Issue,
    int? Row = null,
    int? Column = null,
    int? AttributeId = null)
{
    public string? SheetName { get; init; }

    public string? NamedRangeName { get; init; }

    public bool IsTotal { get; init; }
}

/// <summary>
/// Bytes on success, a diagnostic alone on failure.
/// </summary>
public sealed record XlsxExportResult(byte[]? Xlsx, XlsxExportDiagnostic? Diagnostic = null);
