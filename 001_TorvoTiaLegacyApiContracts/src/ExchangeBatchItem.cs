/*
 * Immutable record pairing an item's external key with its source.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeBatchItem(string ExternalKey, ExchangeBatchSource Source);
