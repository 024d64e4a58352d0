/*
 * Immutable records for an XLSX import: a request naming the sheet, class and column-to-attribute
 * mapping, and a result holding the imported rows with any diagnostics.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Resolved column mapping. Column is 1-based index of cmModelExcelSheet_Detail.C_Column.</summary>
public sealed record XlsxImportColumn(int Column, int AttributeId);

/// <summary>
/// FirstDataRow defaults to 2 when the caller omits it.
/// </summary>
public sealed record XlsxImportRequest(
    string ModelContext,
    string ModelRevision,
    int ClassId,
    string SheetName,
    ImmutableArray<XlsxImportColumn> Columns,
    int FirstDataRow = 2)
{
    public string? NamedRangeName { get; init; }

    public string? TableName { get; init; }
}

/// <summary>
/// Row, Column and AttributeId default to null, so a diagnostic can point at a whole sheet, a row
/// or a single cell.
/// </summary>
public sealed record XlsxImportDiagnostic(XlsxImportIssue Issue, string SheetName, int? Row = null, int? Column = null, int? AttributeId = null)
{
    public string? NamedRangeName { get; init; }

    public string? TableName { get; init; }
}

public sealed record XlsxImportRow(int Row, ImmutableDictionary<string, LegacyValue> Values);

public sealed record XlsxImportResult(ImmutableArray<XlsxImportRow> Rows, ImmutableArray<XlsxImportDiagnostic> Diagnostics);
