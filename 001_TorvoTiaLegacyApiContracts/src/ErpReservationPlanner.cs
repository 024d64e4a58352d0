/*
 * Turns an ordered list of reserve and release demands into a settlement plan for one item's
 * stock, with no side effects. Propose first checks the request, publication, policy and both
 * evidence sets, stopping at the first failure with a pointer-style diagnostic. It then totals the
 * current reservations into a per-id balance map and a running reserved sum. Each demand is
 * settled in order against that running state, so the result of one demand changes what the next
 * can get. Allocate, Release and Available do the arithmetic, and CheckBinding ties every piece of
 * evidence to the request's scope and unit.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Immutable source-key-bound reservation plan. Decisions are ordinal and
/// the reserved and available stock before and after settlement are echoed.
/// </summary>
public sealed record ErpReservationPlan(
    string RequestId,
    ErpReservationScope Scope,
    string Unit,
    ErpReservationPolicy Policy,
    string StockSourceKey,
    string ReservationSourceKey,
    LegacyValue OnHand,
    LegacyValue ReservedBefore,
    LegacyValue AvailableBefore,
    ImmutableArray<ErpReservationDecision> Decisions,
    LegacyValue ReservedAfter,
    LegacyValue AvailableAfter);

/// <summary>A point-validation failure has no plan.</summary>
public sealed record ErpReservationDiagnostic(ErpReservationIssue Issue, string Pointer);

/// <summary>
/// Every return in Propose sets exactly one of Plan and Diagnostic, so callers can branch on
/// whether Plan is null.
/// </summary>
public sealed record ErpReservationPlanningResult(
    ErpReservationPlan? Plan, ErpReservationDiagnostic? Diagnostic);

/// <summary>
/// Pure reservation settlement. For Allow_Partial, release capacity is
/// added immediately in ordinal demand order; duplicate identical tuples
/// are reported and processed once. No inventory, HTTP, SQL, filesystem or
/// process side effect. Availability remains independent of
/// Saved_Filter enabledForInventory.
/// </summary>
public static class ErpReservationPlanner
{
    /// <summary>
    /// Upper bound on the number of demands in one request; a count of zero is rejected as well.
    /// </summary>
    public const int MaxDemands = 256;
    /// <summary>
    /// Upper bound on the number of current reservations, checked before any reservation is parsed
    /// or summed.
    /// </summary>
    public const int MaxCurrentReservations = 4096;

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a request with several faults
    /// reports only the earliest one. Scope and unit binding are checked for stock, current
    /// reservations, each reservation and each demand, always against request.Scope.
    /// </summary>
    public static ErpReservationPlanningResult Propose(
        SavedFilterPublication? publication,
        ErpReservationRequest? request,
        ErpReservationStockEvidence? stock,
        ErpCurrentReservationEvidence? current)
    {
        // The scope pattern also guarantees that request.Scope is non-null, which CheckBinding
        // relies on later.
        if (request is null || request.Scope is not { } scope ||
            scope.ItemClassId == 0 || scope.ItemId == 0 ||
            !OpaqueQueryToken.IsValid(request.RequestId) ||
            !OpaqueQueryToken.IsValid(request.Unit) ||
            !OpaqueQueryToken.IsValid(scope.ModelContext) ||
            !OpaqueQueryToken.IsValid(scope.ModelRevision) ||
            !OpaqueQueryToken.IsValid(scope.SnapshotRevision) ||
            !OpaqueQueryToken.IsValid(scope.StockScopeKey))
            return Reject(ErpReservationIssue.InvalidRequest, "/request");
        if (request.OrderedDemands.IsDefaultOrEmpty || request.OrderedDemands.Length > MaxDemands)
            return Reject(ErpReservationIssue.InvalidRequest, "/request/orderedDemands");
        if (publication is null || publication.Model is not { } model ||
            publication.ModelContext != scope.ModelContext ||
            model.ModelRevision != scope.ModelRevision)
            return Reject(ErpReservationIssue.PublicationMismatch, "/publication");
        // The issues gathered by IndexModel are thrown away; only a null index causes a rejection
        // here.
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(
            model, PublishedModelEvidenceSource.CurrentModel, new List<PublishedModelCompatibilityIssue>());
        if (index is null)
            return Reject(ErpReservationIssue.InvalidPublication, "/publication/model");
        if (!index.Classes.ContainsKey(scope.ItemClassId))
            return Reject(ErpReservationIssue.ItemClassNotPublished, "/request/scope/itemClassId");
        var policy = request.Policy;
        if (policy is null || policy.Allocation is not
            (ErpReservationAllocation.AllowPartial or ErpReservationAllocation.FullOnly) ||
            !OpaqueQueryToken.IsValid(policy.Id) || !OpaqueQueryToken.IsValid(policy.Revision) ||
            policy.ModelContext != scope.ModelContext || policy.ModelRevision != scope.ModelRevision ||
            policy.ItemClassId != scope.ItemClassId)
            return Reject(ErpReservationIssue.InvalidPolicy, "/request/policy");
        if (stock is null || !stock.IsComplete)
            return Reject(ErpReservationIssue.IncompleteEvidence, "/stock");
        if (current is null || !current.IsComplete || current.Reservations.IsDefault)
            return Reject(ErpReservationIssue.IncompleteEvidence, "/currentReservations");
        if (current.Reservations.Length > MaxCurrentReservations)
            return Reject(ErpReservationIssue.EvidenceLimitExceeded, "/currentReservations/reservations");
        if (CheckBinding(request, stock.Scope, stock.Unit, "/stock") is { } stockDiagnostic)
            return new ErpReservationPlanningResult(null, stockDiagnostic);
        if (CheckBinding(request, current.Scope, current.Unit, "/currentReservations") is { } currentDiagnostic)
            return new ErpReservationPlanningResult(null, currentDiagnostic);
        if (!OpaqueQueryToken.IsValid(stock.SourceKey))
            return Reject(ErpReservationIssue.InvalidEvidence, "/stock/sourceKey");
        if (!OpaqueQueryToken.IsValid(current.SourceKey))
            return Reject(ErpReservationIssue.InvalidEvidence, "/currentReservations/sourceKey");
        if (!AnalyticalNumber.TryParse(stock.OnHand.GetString(), out var onHand) || onHand.Coefficient.Sign < 0)
            return Reject(ErpReservationIssue.InvalidQuantity, "/stock/onHand");

        // Ordinal keys make reservation ids case-sensitive, so ids that differ only in case count
        // as separate reservations.
        var balances = new Dictionary<string, AnalyticalNumber>(
            current.Reservations.Length, StringComparer.Ordinal);
        var reserved = default(AnalyticalNumber);
        for (var i = 0; i < current.Reservations.Length; i++)
        {
            var reservation = current.Reservations[i];
            var pointer = "/currentReservations/reservations/" + i.ToString(CultureInfo.InvariantCulture);
            if (reservation is null || !OpaqueQueryToken.IsValid(reservation.ReservationId))
                return Reject(ErpReservationIssue.InvalidEvidence, pointer);
            if (CheckBinding(request, reservation.Scope, reservation.Unit, pointer) is { } reservationDiagnostic)
                return new ErpReservationPlanningResult(null, reservationDiagnostic);
            // Zero is an allowed balance for a current reservation, but a negative value is
            // rejected.
            if (!AnalyticalNumber.TryParse(reservation.Quantity.GetString(), out var quantity) || quantity.Coefficient.Sign < 0)
                return Reject(ErpReservationIssue.InvalidQuantity, pointer + "/quantity");
            // A repeated reservation id rejects the whole plan rather than merging the two
            // balances.
            if (!balances.TryAdd(reservation.ReservationId, quantity))
                return Reject(ErpReservationIssue.DuplicateReservation, pointer + "/reservationId");
            reserved = reserved.Add(quantity);
        }
        var reservedBefore = reserved;
        // Example: on hand 10 with reservations of 4 and 3 gives reserved 7 and available 3.
        var availableBefore = Available(onHand, reserved);
        var builder = ImmutableArray.CreateBuilder<ErpReservationDecision>(request.OrderedDemands.Length);
        // Demands are keyed by their reference only, and the action, id and quantity are kept so
        // that a repeat can be compared with the first sighting.
        var seen = new Dictionary<string, (ErpReservationAction Action, string? Id, AnalyticalNumber Qty)>(
            request.OrderedDemands.Length, StringComparer.Ordinal);
        for (var i = 0; i < request.OrderedDemands.Length; i++)
        {
            var demand = request.OrderedDemands[i];
            var pointer = "/request/orderedDemands/" + i.ToString(CultureInfo.InvariantCulture);
            if (demand is null || !OpaqueQueryToken.IsValid(demand.DemandReference))
                return Reject(ErpReservationIssue.InvalidRequest, pointer);
            if (CheckBinding(request, demand.Scope, demand.Unit, pointer) is { } demandDiagnostic)
                return new ErpReservationPlanningResult(null, demandDiagnostic);
            if (!ValidAction(demand))
                return Reject(ErpReservationIssue.InvalidRequest, pointer + "/action");
            // A demand quantity must be strictly positive, unlike current reservations, which may
            // be zero.
            if (!AnalyticalNumber.TryParse(demand.Quantity.GetString(), out var quantity) || quantity.Coefficient.Sign <= 0)
                return Reject(ErpReservationIssue.InvalidQuantity, pointer + "/quantity");
            if (seen.TryGetValue(demand.DemandReference, out var prior))
            {
                // A repeat must match the first sighting in action, reservation id and numeric
                // quantity, or the whole plan is rejected.
                if (prior.Action != demand.Action || prior.Id != demand.ReservationId || prior.Qty.CompareTo(quantity) != 0)
                    return Reject(ErpReservationIssue.ContradictoryDemand, pointer + "/demandReference");
                // The repeat changes neither the reserved total nor any balance.
                builder.Add(new ErpReservationDecision(
                    demand, ToValue(default), ErpReservationReason.DuplicateDemand));
                continue;
            }
            seen.Add(demand.DemandReference, (demand.Action, demand.ReservationId, quantity));
            if (demand.Action == ErpReservationAction.Reserve)
            {
                // Available is recomputed from the running total, so a release earlier in the
                // order frees stock for a later reserve. Example: on hand 10, reserved 10, then a
                // release of 4 lets a following reserve of 4 be fully allocated.
                var (amount, reason) = Allocate(quantity, Available(onHand, reserved), policy.Allocation);
                // Amounts reserved here are not entered in the balance map, so a later release
                // cannot target them.
                reserved = reserved.Add(amount);
                builder.Add(new ErpReservationDecision(demand, ToValue(amount), reason));
            }
            else
            {
                // The null-forgiving operator relies on ValidAction having accepted a reservation
                // id for every release.
                var id = demand.ReservationId!;
                var (amount, reason) = Release(quantity, id, balances);
                // A failed release returns the default amount, so the reserved total stays
                // unchanged.
                reserved = reserved.Subtract(amount);
                builder.Add(new ErpReservationDecision(demand, ToValue(amount), reason));
            }
        }
        // OnHand is echoed exactly as supplied, while every derived quantity is reformatted
        // through ToValue.
        return new ErpReservationPlanningResult(new ErpReservationPlan(
            request.RequestId, scope, request.Unit, policy, stock.SourceKey, current.SourceKey,
            stock.OnHand, ToValue(reservedBefore), ToValue(availableBefore), builder.MoveToImmutable(),
            ToValue(reserved), ToValue(Available(onHand, reserved))), null);
    }

    /// <summary>
    /// Returns null when the binding holds. A differing context, class, item or stock scope key is
    /// reported as a scope mismatch before any revision difference is reported as stale evidence.
    /// </summary>
    private static ErpReservationDiagnostic? CheckBinding(
        ErpReservationRequest request, ErpReservationScope? supplied, string? unit, string pointer)
    {
        var scope = request.Scope;
        if (supplied is null || supplied.ModelContext != scope.ModelContext ||
            supplied.ItemClassId != scope.ItemClassId || supplied.ItemId != scope.ItemId ||
            supplied.StockScopeKey != scope.StockScopeKey)
            return new ErpReservationDiagnostic(ErpReservationIssue.ScopeMismatch, pointer + "/scope");
        if (supplied.ModelRevision != scope.ModelRevision || supplied.SnapshotRevision != scope.SnapshotRevision)
            return new ErpReservationDiagnostic(ErpReservationIssue.StaleEvidence, pointer + "/scope");
        if (unit != request.Unit)
            return new ErpReservationDiagnostic(ErpReservationIssue.UnitMismatch, pointer + "/unit");
        return null;
    }

    /// <summary>
    /// A reserve must not name a reservation id and a release must carry a valid one; any other
    /// action value fails.
    /// </summary>
    private static bool ValidAction(ErpReservationDemand demand) => demand.Action switch
    {
        ErpReservationAction.Reserve => demand.ReservationId is null,
        ErpReservationAction.Release => OpaqueQueryToken.IsValid(demand.ReservationId),
        _ => false,
    };

    /// <summary>
    /// Example: with available 3 and requested 5, AllowPartial grants 3 as a partial allocation,
    /// while FullOnly grants nothing and reports insufficient stock. A request equal to what is
    /// available counts as a full allocation.
    /// </summary>
    private static (AnalyticalNumber Amount, ErpReservationReason Reason) Allocate(
        AnalyticalNumber requested, AnalyticalNumber available, ErpReservationAllocation allocation)
    {
        if (requested.CompareTo(available) <= 0)
            return (requested, ErpReservationReason.FullAllocation);
        // When availability is zero, AllowPartial also reports insufficient stock instead of a
        // partial allocation of nothing.
        if (allocation == ErpReservationAllocation.AllowPartial && available.Coefficient.Sign > 0)
            return (available, ErpReservationReason.PartialAllocation);
        return (default, ErpReservationReason.InsufficientStock);
    }

    /// <summary>
    /// Releases are all or nothing. Example: with a balance of 4, a release of 3 leaves 1, and a
    /// later release of 2 against the same id returns nothing with InsufficientReservation.
    /// </summary>
    private static (AnalyticalNumber Amount, ErpReservationReason Reason) Release(
        AnalyticalNumber requested, string reservationId,
        Dictionary<string, AnalyticalNumber> balances)
    {
        if (!balances.TryGetValue(reservationId, out var available))
            return (default, ErpReservationReason.ReservationNotFound);
        if (requested.CompareTo(available) > 0)
            return (default, ErpReservationReason.InsufficientReservation);
        // The balance is updated in place, so later releases against the same id see the reduced
        // amount.
        balances[reservationId] = available.Subtract(requested);
        return (requested, ErpReservationReason.FullRelease);
    }

    /// <summary>
    /// Floors the result at the default value, so reserved totals above on-hand stock give no
    /// availability rather than a negative one. Example: on hand 5 and reserved 8 give the default
    /// instead of minus 3.
    /// </summary>
    private static AnalyticalNumber Available(AnalyticalNumber onHand, AnalyticalNumber reserved)
    {
        var available = onHand.Subtract(reserved);
        return available.Coefficient.Sign < 0 ? default : available;
    }

    /// <summary>
    /// Formats at the number's own scale, so the output keeps that scale's digits.
    /// </summary>
    private static LegacyValue ToValue(AnalyticalNumber number)
        => LegacyValue.FromText(number.ToInvariantString(number.Scale));

    private static ErpReservationPlanningResult Reject(
        ErpReservationIssue issue, string pointer)
        => new(null, new ErpReservationDiagnostic(issue, pointer));
}
