namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Immutable quantity, source and completeness inputs consumed by the quotation kernel.
/// </summary>
/// <param name="Scope">The row, group or outward document scope.</param>
/// <param name="SourceKey">Qualified source identity used for duplicate and transport validation.</param>
/// <param name="Unit">Exact legacy unit text.</param>
/// <param name="Kind">Whether the read model reported mixed-unit aggregation.</param>
/// <param name="IsComplete">False when lazy stock or reservation materialisation failed.</param>
/// <param name="Quantity">Exact scalar that did not pass through Parse(string), Double, single or an existing Decimal variable.</param>
public sealed record ErpQuotationStockEvidence(
    ErpQuotationScope Scope,
    string SourceKey,
    string Unit,
    ErpQuotationQuantityKind Kind,
    bool IsComplete,
    LegacyValue Quantity);

/// <summary>
/// Explicit price result. ExactSubtotal is non-null; RoundedTotal is populated only in two-decimal mode.
/// </summary>
/// <param name="UnitPrice">Exact unit price supplied by the supported price operation.</param>
/// <param name="ExactSubtotal">Quantity multiplied by unit price before presentation rounding.</param>
/// <param name="RoundedTotal">Presentation total when enabled; never a replacement for the exact subtotal.</param>
public sealed record ErpQuotationPrice(
    LegacyValue UnitPrice,
    LegacyValue ExactSubtotal,
    LegacyValue RoundedTotal);

/// <summary>
/// Stock, reservation and buildability inputs. Missing or incomplete evidence formats as blank, not zero.
/// </summary>
/// <param name="OnHand">Exact on-hand stock value or absence.</param>
/// <param name="StockSource">Exact stock column name.</param>
/// <param name="Reserved">Exact reserved value or absence supplied by a supported reservation operation.</param>
/// <param name="ReservationSource">Exact reservation column name.</param>
/// <param name="Available">Derived only when both legacy inputs were already present.</param>
/// <param name="Shortfall">Derived only when both legacy inputs were already present.</param>
/// <param name="CanFulfil">False when the legacy shortfall does not satisfy the requested quantity.</param>
public sealed record ErpQuotationAvailability(
    LegacyValue OnHand,
    string StockSource,
    LegacyValue Reserved,
    string ReservationSource,
    LegacyValue Available,
    LegacyValue Shortfall,
    bool CanFulfil);

/// <summary>
/// Side-effect-free pricing and availability result within the selected scope.
/// </summary>
public sealed record ErpQuotationResult(
    ErpQuotationScope Scope,
    ErpQuotationPolicy Policy,
    ErpQuotationLine Line,
    ErpQuotationPrice Price,
    ErpQuotationAvailability Availability);

/// <summary>
/// Typed diagnostic with a source pointer; callers keep do-not-confirm representable.
/// </summary>
/// <param name="Issue">Stable code and chosen behaviour.</param>
/// <param name="Pointer">JSON Pointer derived from a public manifest index, qualified source, or above-row scope.</param>
public sealed record ErpQuotationDiagnostic(
    ErpQuotationIssue Issue,
    string Pointer);

/// <summary>
/// Calculation output and the diagnostic known after automatic input validation.
/// </summary>
public sealed record ErpQuotationCalculationResult(
    ErpQuotationResult Quote,
    ErpQuotationDiagnostic Diagnostic);
