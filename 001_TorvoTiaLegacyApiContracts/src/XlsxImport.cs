/*
 * Immutable records for bulk import: a pin of model, class, mapping and source hash, a
 * column-to-attribute mapping, diagnostics, a preparation result, and prepared rows of
 * attribute-value cells.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record BulkImportPin(string ModelContext, string ModelRevision, int ClassId,
	string MappingRevision, BulkImportFormat Format, string SourceSha256);
public sealed record BulkImportColumn(string Source, int AttributeId);
public sealed record BulkImportMapping(string Revision,
	System.Collections.Immutable.ImmutableArray<BulkImportColumn> Columns,
	XlsxImportRequest? Workbook = null);
/// <summary>
/// Location and workbook details default to null, so a diagnostic may carry only its code.
/// </summary>
public sealed record BulkImportDiagnostic(string Code, int? SourceRow = null, int? SourceColumn = null,
	int? AttributeId = null, XlsxImportDiagnostic? Workbook = null);
public sealed record BulkImportPreparation(BulkImportPreflight? Preflight, BulkImportDiagnostic? Diagnostic);
public sealed record BulkImportCell(int AttributeId, LegacyValue Value);
/// <summary>
/// Position and SourceRow are stored separately, so a row's position need not equal its source row
/// number.
/// </summary>
public sealed record BulkImportPreparedRow(int Position, int SourceRow,
	System.Collections.Immutable.ImmutableArray<BulkImportCell> Cells);
