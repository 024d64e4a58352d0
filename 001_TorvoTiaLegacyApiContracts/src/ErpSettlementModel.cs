using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Identifies a target from a payment posting through its pinned target role.
/// </summary>
/// <param name="Payment">The source payment posting.</param>
/// <param name="Role">The pinned target role for that payment posting type.</param>
public readonly record struct ErpSettlementTargetPin(
    ErpPostingDocumentPin Payment,
    ErpPostingDocumentRole Role);

/// <summary>
/// Identifies the consumer allocation result that a settlement statement
/// inspected for one exported payment.
/// </summary>
/// <param name="Pin">The selected statement.</param>
/// <param name="Status">Whether the consumer confirmed its outcome.</param>
/// <param name="ReceiptOutcome">The selected receipt outcome, when receipts
/// are part of the consumer's confirmed outcome.</param>
/// <param name="ObservedAmount">The amount reported by the consumer's confirmed
/// outcome before settlement closure is evaluated. When settlement status is
/// <see cref="ErpSettlementStatus.Incomplete"/>, this is how much of the
/// selected amount the consumer observed before selection or confirmation ended;
/// otherwise it is the whole selected amount resolved by that statement. It is
/// absent when an unconfirmed statement contributed nothing and no unresolved
/// excess was reported.</param>
public sealed record ErpSettlementAllocationResult(
    ErpSettlementAllocationPin Pin,
    ErpSettlementAllocationStatus Status,
    ErpPostingReceiptOutcome? ReceiptOutcome,
    LegacyValue? ObservedAmount);

/// <summary>
/// Reports the state inspected for one target and its selected statements.
/// </summary>
/// <param name="Payment">The payment posting that identifies the target.</param>
/// <param name="ConfirmedApplied">The applied amount reported by confirmed
/// consumer allocation outcomes.</param>
/// <param name="Allocations">Selected statement statuses for the target.</param>
public sealed record ErpSettlementPaymentResult(
    ErpPostingDocumentPin Payment,
    LegacyValue ConfirmedApplied,
    ImmutableArray<ErpSettlementAllocationResult> Allocations);

/// <summary>
/// Reports whether exact settlement can be promoted.
/// </summary>
/// <param name="Cut">The benefit-date scope.</param>
/// <param name="Status">The closure result.</param>
/// <param name="Payments">The payments and selected consumer statement
/// statuses inspected by the boundary.</param>
/// <param name="ConfirmedApplied">The confirmed consumer-applied amount. When
/// <paramref name="UnresolvedExcess"/> is present, this is the confirmed
/// amount before that excess is considered.</param>
/// <param name="RemainingBalance">The selected target balance after selected
/// open amounts not known to pass through an unconfirmed selected statement.
/// Present whenever target balances are reported. Omitted when either the
/// evaluated state or an open candidate is unsafe. A zero value means no
/// selected open amount remains; a positive value means some selected open
/// amount remains. It does not by itself mean the statement is incomplete,
/// because completeness also depends on
/// <see cref="ErpSettlementAllocationResult.Status"/>.</param>
/// <param name="UnresolvedExcess">Consumer-reported value that the selected
/// target carries beyond its borrowed balance. Select statement results sharing
/// this target to inspect consumer-linked detail, while reported target
/// evidence, such as unknown payment state, makes the statement unsafe.</param>
public sealed record ErpSettlementStatement(
    ErpSettlementCut Cut,
    ErpSettlementStatus Status,
    ImmutableArray<ErpSettlementPaymentResult> Payments,
    LegacyValue ConfirmedApplied,
    LegacyValue? RemainingBalance,
    LegacyValue? UnresolvedExcess);
