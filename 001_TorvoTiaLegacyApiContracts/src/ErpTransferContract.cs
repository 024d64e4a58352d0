/*
 * Declares the ERP transfer direction, the transfer issue codes and the per-leg and per-line
 * status values.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Issue is 1 and Receive is 2, so the zero default is not a direction.
/// </summary>
public enum ErpTransferDirection
{
    Issue = 1,
    Receive = 2
}

public enum ErpTransferIssue
{
    InvalidSelection,
    PublicationMismatch,
    InvalidPublication,
    InvalidEvidence,
    CrossedDocument,
    ReceiptMismatch,
    DirectionMismatch,
    RevisionMismatch,
    UndeclaredLine,
    WarehouseMismatch,
    ItemMismatch,
    UnitMismatch,
    LotMismatch,
    SerialMismatch,
    InvalidQuantity,
    ConflictingReplay,
    BalanceMismatch
}

public enum ErpTransferLegStatus
{
    /// <summary>
    /// MissingLeg is 0, so it is the default of an unset leg status.
    /// </summary>
    MissingLeg,
    MissingReceipt,
    ReceiptNotCompleted,
    MissingStockSnapshot,
    MissingLine,
    Reconciled
}

public enum ErpTransferLineStatus
{
    Incomplete,
    ZeroMovement,
    Balanced,
    ShortReceipt,
    ExcessReceipt
}
