using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Same-tenant immutable receipt authority coordinate.</summary>
public sealed record ErpSettlementReceiptPin(
    ErpPostingReceiptReference Reference,
    string Revision);

/// <summary>One immutable application edge to a same-tenant receipt authority.</summary>
public sealed record ErpSettlementAllocationPin(
    string Id,
    string Revision,
    long Order,
    ErpSettlementReceiptPin Receipt,
    string? ReversesAllocationId = null);

/// <summary>
/// Guarded same-tenant settlement cut that may authorize a priced
/// ODataV4 `SalesInvoices/Allocations` deep expansion.
/// </summary>
public sealed record ErpSettlementCut(
    ErpPostingDocumentPin Document,
    string Revision,
    long ThroughOrder,
    string Currency,
    LegacyValue AmountDue,
    ErpSettlementCreditPolicy CreditPolicy,
    bool IsComplete,
    ImmutableArray<ErpSettlementAllocationPin> Allocations);

/// <summary>Seller-owned numeric allocation amount bound to a stable pin.</summary>
public sealed record ErpSettlementAllocation(
    ErpSettlementAllocationPin Pin,
    string Currency,
    LegacyValue Amount);

/// <summary>
/// One immutable observation bound exactly to a cut, stable allocation
/// pin, and a same-tenant receipt authority pin.
/// </summary>
public sealed record ErpSettlementReceiptEvidence(
    ErpPostingDocumentPin Document,
    string CutRevision,
    long ThroughOrder,
    ErpSettlementReceiptPin Pin,
    ErpPostingReceiptOutcome Outcome,
    string Currency,
    ImmutableArray<ErpSettlementAllocation> Allocations);

/// <summary>
/// Bounded, non-secret diagnostic pointer. Values mirror
/// `ERPFinancialSettlement.RefusedProjection.value`; no E.164,
/// email localpart, tenant identifier, Company value, or RequestId.
/// </summary>
public sealed record ErpSettlementDiagnostic(
    ErpSettlementIssue Issue,
    string Pointer);
