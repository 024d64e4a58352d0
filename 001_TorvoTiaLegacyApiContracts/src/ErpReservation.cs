/*
 * Immutable positional records carry an ERP reservation request, its ordered demands, on-hand
 * stock and current-reservation evidence for a scope and unit, and a per-demand decision holding a
 * proposed quantity and reason.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// ReservationId defaults to null, so a demand can be built without naming a reservation.
/// </summary>
public sealed record ErpReservationDemand(
    string DemandReference,
    ErpReservationScope Scope,
    string Unit,
    ErpReservationAction Action,
    LegacyValue Quantity,
    string? ReservationId = null);

public sealed record ErpReservationRequest(
    string RequestId,
    ErpReservationScope Scope,
    string Unit,
    ErpReservationPolicy Policy,
    ImmutableArray<ErpReservationDemand> OrderedDemands);

public sealed record ErpReservationStockEvidence(
    ErpReservationScope Scope,
    string SourceKey,
    string Unit,
    bool IsComplete,
    LegacyValue OnHand);

public sealed record ErpCurrentReservation(
    string ReservationId,
    ErpReservationScope Scope,
    string Unit,
    LegacyValue Quantity);

public sealed record ErpCurrentReservationEvidence(
    ErpReservationScope Scope,
    string SourceKey,
    string Unit,
    bool IsComplete,
    ImmutableArray<ErpCurrentReservation> Reservations);

/// <summary>
/// Keeps the original demand next to its proposed quantity and reason.
/// </summary>
public sealed record ErpReservationDecision(
    ErpReservationDemand Demand,
    LegacyValue ProposedQuantity,
    ErpReservationReason Reason);
