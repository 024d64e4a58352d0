/*
 * Immutable acknowledgement tying one batch item to a receipt id.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeTransferAcknowledgement(
    ExchangeBatchIdentity Batch,
    ExchangeBatchItem Item,
    string ReceiptId);
