using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Members start at 1, so a default or uninitialised value of 0 matches no named member.
/// </summary>
public enum ErpReservationScope
{
    General = 1,
    Individual = 2
}

public enum ErpReservationPolicy
{
    AllOrNothingMultiple = 1,
    SeparateIndividuals = 2
}

public enum ErpReservationAction
{
    Reserve = 1,
    Continue = 2
}

public enum ErpReservationReason
{
    AcceptedZero = 1,
    RejectedZero = 2,
    ContinuedReservation = 3
}

public sealed record ErpReservationDemand(
    string DemandReference,
    ErpReservationScope Scope,
    string Unit,
    ErpReservationAction Action,
    LegacyValue Quantity,
    string? ReservationId = null);

/// <summary>
/// Record equality compares OrderedDemands by the underlying array reference, not element by
/// element, so demands with equal contents in separate arrays are not equal.
/// </summary>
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

/// <summary>
/// Reservations follows the same array-reference equality rule.
/// </summary>
public sealed record ErpCurrentReservationEvidence(
    ErpReservationScope Scope,
    string SourceKey,
    string Unit,
    bool IsComplete,
    ImmutableArray<ErpCurrentReservation> Reservations);

public sealed record ErpReservationDecision(
    ErpReservationDemand Demand,
    LegacyValue ProposedQuantity,
    ErpReservationReason Reason);
