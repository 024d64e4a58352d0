/*
 * Records that name the model, snapshot, item and stock scope a reservation covers, and the
 * revisioned policy that sets its allocation.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ErpReservationScope(
    string ModelContext,
    string ModelRevision,
    string SnapshotRevision,
    int ItemClassId,
    int ItemId,
    string StockScopeKey);

public sealed record ErpReservationPolicy(
    string Id,
    string Revision,
    string ModelContext,
    string ModelRevision,
    int ItemClassId,
    ErpReservationAllocation Allocation);
