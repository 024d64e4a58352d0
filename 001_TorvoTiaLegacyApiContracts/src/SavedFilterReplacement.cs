namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Envelopes one published replacement with its diagnostic.
/// </summary>
public sealed record SavedFilterReplacement(
    PublishedSavedFilter Definition,
    SavedFilterCatalogDiagnostic Diagnostic);
