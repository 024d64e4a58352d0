namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Carries a loaded catalog together with its diagnostic.
/// </summary>
public sealed record SavedFilterCatalogLoad(
    SavedFilterCatalog Catalog,
    SavedFilterCatalogDiagnostic Diagnostic);
