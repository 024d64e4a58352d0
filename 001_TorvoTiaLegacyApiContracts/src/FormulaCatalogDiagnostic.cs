/*
 * Record that pairs a catalog issue with an optional item, requiring item and attribute.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record FormulaCatalogDiagnostic(
    FormulaCatalogIssue Issue,
    string? ItemId = null,
    string? RequiredBy = null,
    PublishedAttributeId? Attribute = null);
