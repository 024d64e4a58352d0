/*
 * Immutable records describing a stored, versioned query. A definition ties a query shape to a
 * model revision and class id, and lists typed parameters and typed result columns. Arguments
 * supply a named, typed value. Catalog loads and publishes each return a catalog paired with one
 * diagnostic.
 */
using System.Collections.Generic;

namespace TorvoTia.LegacyApi.Contracts;
public sealed record NamedQueryParameter(
    string Name,
    LegacyFieldType Type,
    IReadOnlyList<string> OperandPaths);
public sealed record NamedQueryArgument(
    string Name,
    LegacyFieldType Type,
    LegacyValue Value);
public sealed record NamedQueryResultColumn(
    string Field,
    LegacyFieldType Type,
    bool Nullable,
    string? Aggregate = null);
public sealed record NamedQueryDefinition(
    string Id,
    int Version,
    string ModelRevision,
    int ClassId,
    QueryRequest Shape,
    IReadOnlyList<NamedQueryParameter> Parameters,
    IReadOnlyList<NamedQueryResultColumn> ResultColumns);
/// <summary>
/// Subject and FilterValidation default to null, so a diagnostic can carry only its issue.
/// </summary>
public sealed record NamedQueryDiagnostic(
    NamedQueryIssue Issue,
    string? Subject = null,
    SavedFilterValidation? FilterValidation = null);
public sealed record NamedQueryCatalogLoad(
    NamedQueryCatalog Catalog,
    NamedQueryDiagnostic Diagnostic);
public sealed record NamedQueryPublishResult(
    NamedQueryCatalog Catalog,
    NamedQueryDiagnostic Diagnostic);
