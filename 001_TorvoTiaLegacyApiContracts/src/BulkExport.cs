/*
 * Immutable records for a bulk export: the scope (model, class, optional snapshot revision, row
 * count), a scope paired with a query page, preparation and update results with diagnostics, and
 * the finished artifact's bytes.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record BulkExportScope(
    string ModelContext,
    string ModelRevision,
    int ClassId,
    string? SnapshotRevision,
    long TotalRows);

public sealed record BulkExportSnapshot(BulkExportScope Scope, QueryPage Selection);

public sealed record BulkExportDiagnostic(
    string Code,
    string Pointer,
    XlsxExportDiagnostic? WorkbookDiagnostic = null);

public sealed record BulkExportPreparation(
    BulkExportJob Job,
    BulkExportDiagnostic Diagnostic);

public sealed record BulkExportUpdate(
    JobChangeStatus Status,
    JobReceipt? Receipt = null,
    BulkExportDiagnostic? Diagnostic = null);

/// <summary>
/// Record equality on Content compares the ImmutableArray's underlying array reference, so two
/// artifacts holding identical bytes in separate arrays are unequal.
/// </summary>
public sealed record BulkExportArtifact(
    BulkExportScope Scope,
    BulkExportFormat Format,
    string MediaType,
    JobResultMetadata Metadata,
    ImmutableArray<byte> Content);
