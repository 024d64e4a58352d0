/*
 * Immutable result record pairing the confirmed matched receipts with an optional diagnostic.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpPostingReconciliationResult(
    ImmutableArray<ErpPostingMatchedReceipt> Confirmed,
    ErpPostingDiagnostic?                    Diagnostic)
{
    /// <summary>
    /// Explicit init-only properties still permit `with` copies and positional deconstruction.
    /// </summary>
    public ImmutableArray<ErpPostingMatchedReceipt> Confirmed { get; init; } = Confirmed;
    public ErpPostingDiagnostic?                    Diagnostic { get; init; } = Diagnostic;
}
