/*
 * Immutable records carry stock-transfer data: balance snapshots taken before and after a receipt,
 * per-line results, a report with leg statuses, and a result that pairs an optional report with an
 * optional diagnostic.
 */
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpTransferStockBalance(ErpTransferStock Stock, LegacyValue OnHand);

public sealed record ErpTransferStockSnapshot(
    ErpPostingReceiptReference Receipt,
    string Revision,
    bool IsComplete,
    ImmutableArray<ErpTransferStockBalance> Balances);

public sealed record ErpTransferLegEvidence(
    ErpTransferReceipt Receipt,
    ErpTransferStockSnapshot Before,
    ErpTransferStockSnapshot After);

public sealed record ErpTransferLineResult(
    ErpTransferLine Line,
    ErpTransferLineStatus Status,
    LegacyValue? Sent,
    LegacyValue? Received,
    LegacyValue? Remaining);

public sealed record ErpTransferReport(
    ErpTransferMovement Movement,
    ErpTransferLegStatus IssueStatus,
    ErpTransferLegStatus ReceiptStatus,
    ImmutableArray<ErpTransferLineResult> Lines)
{
    /// <summary>
    /// False for a default or empty array; otherwise true only when every line is Balanced or
    /// ZeroMovement, so lines [Balanced, ZeroMovement] give true.
    /// </summary>
    public bool IsBalanced => !Lines.IsDefaultOrEmpty
        && Lines.All(line => line.Status
            is ErpTransferLineStatus.Balanced
            or ErpTransferLineStatus.ZeroMovement);
}

public sealed record ErpTransferDiagnostic(
    ErpTransferIssue Issue,
    string Pointer);

/// <summary>
/// Both members are nullable, and nothing here forces exactly one to be set.
/// </summary>
public sealed record ErpTransferResult(
    ErpTransferReport? Report,
    ErpTransferDiagnostic? Diagnostic);
