/*
 * Immutable records that each pair a catalog payload (item ids, a declaration, a recalculation
 * result or an opened catalog) with a FormulaCatalogDiagnostic for the same operation.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record FormulaCatalogInventory(
    ImmutableArray<string> ItemIds,
    FormulaCatalogDiagnostic Diagnostic);

/// <summary>
/// Declaration is nullable, so a read result may carry only its diagnostic.
/// </summary>
public sealed record FormulaCatalogReadResult(
    PublishedFormulaDeclaration? Declaration,
    FormulaCatalogDiagnostic Diagnostic);

public sealed record FormulaRecalculationPlan(
    FormulaPublicationScope Scope,
    ImmutableArray<string> Order);

public sealed record FormulaRecalculationResult(
    FormulaRecalculationPlan Plan,
    FormulaCatalogDiagnostic Diagnostic,
    ImmutableArray<string> CyclePath);

public sealed record FormulaCatalogOpenResult(
    PublishedFormulaCatalog Catalog,
    FormulaCatalogDiagnostic Diagnostic);
