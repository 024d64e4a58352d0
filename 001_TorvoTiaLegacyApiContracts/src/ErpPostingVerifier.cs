/*
 * Immutable records that pair an ERP posting receipt with the balance snapshots taken before and
 * after it, plus the per-key matched effects and issue diagnostics that can be reported for such a
 * pairing.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Reverses defaults to null, so a receipt that reverses nothing can be built without naming it.
/// </summary>
public sealed record ErpPostingReceipt(
    ErpPostingReceiptReference Reference,
    ErpPostingReceiptKind Kind,
    ErpPostingReceiptOutcome Outcome,
    ImmutableArray<ErpPostingValue> Effects,
    ErpPostingReceiptReference? Reverses = null);

public sealed record ErpPostingBalanceSnapshot(
    ErpPostingReceiptReference? Receipt,
    string Revision,
    bool IsComplete,
    ImmutableArray<ErpPostingValue> Balances);

public sealed record ErpPostingObservation(
    ErpPostingReceipt Receipt,
    ErpPostingBalanceSnapshot Before,
    ErpPostingBalanceSnapshot After);

/// <summary>
/// Holds one balance key's receipt delta alongside that key's before and after values.
/// </summary>
public sealed record ErpPostingMatchedEffect(
    ErpPostingBalanceKey Key,
    LegacyValue ReceiptDelta,
    LegacyValue Before,
    LegacyValue After);

public sealed record ErpPostingMatchedReceipt(
    ErpPostingReceiptReference Receipt,
    ErpPostingReceiptKind Kind,
    ErpPostingReceiptReference? Reverses,
    string BeforeRevision,
    string AfterRevision,
    ImmutableArray<ErpPostingMatchedEffect> Effects);

public sealed record ErpPostingDiagnostic(ErpPostingIssue Issue, string Pointer);
