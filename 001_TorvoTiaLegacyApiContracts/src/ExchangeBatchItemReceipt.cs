/*
 * Per-item receipt holding an optional outcome, an acknowledgement and an echo reference.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeBatchItemReceipt(
    ExchangeBatchItem Item,
    ExchangeTransferOutcome? Outcome,
    ExchangeTransferAcknowledgement? Acknowledgement,
    ExchangeTransferAcknowledgement? EchoOf)
{
    /// <summary>
    /// A set outcome without either reference still leaves the item unresolved.
    /// </summary>
    public bool IsResolved => Acknowledgement is not null || EchoOf is not null;
}
