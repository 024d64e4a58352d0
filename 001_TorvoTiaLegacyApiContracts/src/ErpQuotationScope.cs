/*
 * Locates an item by model, snapshot and stock scope, and names a policy revision.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpQuotationScope(
    string ModelContext,
    string ModelRevision,
    string SnapshotRevision,
    int ItemClassId,
    int ItemId,
    string StockScopeKey,
    ErpQuotationPolicyRevision Policy);
