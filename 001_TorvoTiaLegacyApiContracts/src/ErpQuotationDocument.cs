using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// One line together with its immutable quotation inputs.
/// </summary>
public sealed record ErpQuotationDocumentLineEvidence(
    string LineId,
    ErpQuotationDocumentScope Document,
    ErpQuotationScope Scope,
    ErpQuotationLine Line,
    ImmutableArray<ErpQuotationPolicy> ApplicablePolicies,
    ErpQuotationItemEvidence Item,
    ErpQuotationStockEvidence Stock,
    ErpQuotationStockEvidence Reservations);

/// <summary>
/// All immutable inputs needed for one document quotation attempt.
/// </summary>
public sealed record ErpQuotationDocumentEvidence(
    ErpQuotationDocumentScope Scope,
    int ExpectedLineCount,
    ImmutableArray<ErpQuotationDocumentLineEvidence> Lines);

/// <summary>
/// Deterministic result for one verified document line.
/// </summary>
public sealed record ErpQuotationDocumentLineResult(
    string LineId,
    ErpQuotationResult Quote,
    LegacyValue LineRoundingAdjustment);

/// <summary>
/// The explicit identity that must survive from line quotes to document totals.
/// </summary>
public sealed record ErpQuotationDocumentReconciliation(
    LegacyValue ExactLineSum,
    LegacyValue RoundedLineSum,
    LegacyValue LineRoundingAdjustment,
    LegacyValue DocumentRoundingAdjustment,
    LegacyValue DocumentAmount,
    LegacyValue TotalAdjustment,
    LegacyValue DifferenceFromRoundedLineSum);

/// <summary>
/// Per-line quotes plus an explicit rounded total.
/// </summary>
public sealed record ErpQuotationDocumentResult(
    ErpQuotationDocumentScope Scope,
    ErpQuotationDocumentPolicy Policy,
    ImmutableArray<ErpQuotationDocumentLineResult> Lines,
    ErpQuotationDocumentReconciliation Reconciliation);
