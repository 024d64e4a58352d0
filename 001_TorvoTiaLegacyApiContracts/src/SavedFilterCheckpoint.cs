namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// A deterministic view/doctor diagnostic for a persisted saved-filter catalog.
/// It keeps the exact RFC 6901 pointer so operators and later repair tools can
/// explain which part of a preserved checkpoint needs attention.
/// </summary>
public sealed record SavedFilterCheckpointDiagnostic(
    SavedFilterCheckpointIssue Issue,
    string? Pointer = null,
    SavedFilterTransferDiagnostic? Transfer = null);

/// <summary>
/// Same-format checkpoint bytes plus a byte-free diagnostic. Bytes remain isolated to
/// the configured source or doctor DataPath; callers must still reject stale sources.
/// </summary>
public sealed record SavedFilterCheckpointCapture(
    byte[] Bytes,
    SavedFilterCheckpointDiagnostic Diagnostic);

/// <summary>
/// Either a fully decoded, byte-identical copy of the native source catalog or a
/// failure diagnostic. There is no deterministic substitute catalog shape,
/// so callers receive a null catalog for every non-success diagnostic.
/// </summary>
public sealed record SavedFilterCheckpointRestore(
    SavedFilterCatalog? Catalog,
    SavedFilterCheckpointDiagnostic Diagnostic);
