/*
 * Immutable record of one batch's observed item outcomes and its reverse acknowledgements.
 */
using System.Collections.Immutable;
 
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeBatchObservation(
    ExchangeBatchIdentity Batch,
    ImmutableArray<ExchangeItemObservation> Outcomes,
    ImmutableArray<ExchangeTransferAcknowledgement> ReverseAcknowledgements);
