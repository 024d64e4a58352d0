/*
 * Immutable record of one item's observed outcome and optional acknowledgement id.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeItemObservation(
    ExchangeBatchItem Item,
    ExchangeTransferOutcome Outcome,
    string? AcknowledgementId);
