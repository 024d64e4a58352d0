namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Couples one validation outcome with its diagnostic.
/// </summary>
public sealed record SavedFilterReuse(
    SavedFilterValidation Validation,
    SavedFilterCatalogDiagnostic Diagnostic);
