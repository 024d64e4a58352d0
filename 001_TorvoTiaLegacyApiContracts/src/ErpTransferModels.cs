/*
 * Immutable records model a stock transfer between warehouses: a movement carries source and
 * destination warehouses, item lines and separate issue and receipt pins, and a receipt reports
 * one direction's outcome with per-line stock and quantity.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpTransferRecord(int ClassId, int RecordId);

/// <summary>
/// Lot and Serial are optional and default to null when omitted.
/// </summary>
public sealed record ErpTransferItem(ErpTransferRecord Record, string Unit, string? Lot = null, string? Serial = null);

public sealed record ErpTransferStock(ErpTransferRecord Warehouse, ErpTransferItem Item);

public sealed record ErpTransferLine(int LineId, ErpTransferItem Item);

public sealed record ErpTransferMovement(
    ErpPostingDocumentPin Document,
    ErpTransferRecord SourceWarehouse,
    ErpTransferRecord DestinationWarehouse,
    ImmutableArray<ErpTransferLine> Lines,
    ErpPostingReceiptPin IssuePin,
    ErpPostingReceiptPin ReceiptPin);

public sealed record ErpTransferReceiptLine(int LineId, ErpTransferStock Stock, LegacyValue Quantity);

public sealed record ErpTransferReceipt(
    ErpPostingReceiptReference Reference,
    ErpPostingDocumentPin Movement,
    ErpTransferDirection Direction,
    ErpPostingReceiptOutcome Outcome,
    ImmutableArray<ErpTransferReceiptLine> Lines);
