/*
 * Immutable batch as supplied: identity, completeness flag and its items.
 */
using System.Collections.Immutable;
 
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeSuppliedBatch(
    ExchangeBatchIdentity Identity,
    bool IsComplete,
    ImmutableArray<ExchangeBatchItem> Items);
