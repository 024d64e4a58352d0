namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Typed transfer/refusal details. Validation remains accessible for callers that
/// need to distinguish migration required from a partial raw saved search.
/// </summary>
public sealed record SavedFilterTransferDiagnostic(
    SavedFilterTransferIssue Issue,
    SavedFilterValidation? Validation = null,
    string? JsonPath = null);

/// <summary>
/// Export either carries portable text or a byte-free diagnostic. Success output is
/// always a schema-versioned transfer document; no editor/Download Group variant is
/// ever emitted.
/// </summary>
public sealed record SavedFilterExport(string? Json, SavedFilterTransferDiagnostic Diagnostic);

/// <summary>
/// Import is one-shot and has no effect unless Diagnostic is a Success. Applying a
/// successful import uses ReplaceRevisionInputs, never CreateRevisions.
/// </summary>
public sealed record SavedFilterImport(
    SavedFilterRevision? Revision,
    SavedFilter? Filter,
    SavedFilterTransferDiagnostic Diagnostic);
