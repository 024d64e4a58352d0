/*
 * Checks a settlement cut against a published model and receipt evidence, then works out how much
 * each payment has applied and what status the whole settlement has. Read works in passes. It
 * first validates the cut header, the amount due and the publication. It then walks the
 * allocations to build payment, receipt and allocation indexes, enforcing order and reversal
 * rules, and indexes the receipt evidence into outcomes and observed amounts. Finally it resolves
 * each allocation in cut order and totals the credit. The first failed check returns a diagnostic
 * with an issue and a slash path, and no statement.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public static class ErpDocumentSettlement {
    /// <summary>
    /// Caps three things: the number of cut allocations, the number of receipt evidence entries,
    /// and the total number of observed rows across all receipts.
    /// </summary>
    public const int MaxAllocations = 1024;

    public static ErpSettlementResult Read(
        ErpDocumentPublication publication,
        ErpSettlementCut cut,
        ImmutableArray<ErpSettlementReceiptEvidence> receipts)
    {
        // The cut must have a scoped document pin and valid revision and currency ids. Its
        // ThroughOrder may be zero, and its allocations array must be non-default with at most
        // MaxAllocations entries.
        if (cut is not { Document.Scope: { } scope } || !ErpPostingReconciliation.ValidDocumentPin(cut.Document) || !Id(cut.Revision)
            || cut.ThroughOrder < 0 || !Id(cut.Currency)
            || !Enum.IsDefined(cut.CreditPolicy) || cut.Allocations.IsDefault
            || cut.Allocations.Length > MaxAllocations)
        {
            return Reject(ErpSettlementIssue.InvalidSelection, "/cut");
        }

        // Amount rejects text that does not parse and any negative number, so a zero amount due is
        // accepted.
        if (!Amount(cut.AmountDue, out var amountDue)) {
            return Reject(ErpSettlementIssue.InvalidAmount, "/cut/amountDue");
        }

        // The publication must carry both a model and a profile, and every identifying field must
        // equal the cut's scope.
        if (publication is not { Model.Model: { } publishedModel, Profile: { } profile }
            || publication.Model.ModelContext != scope.ModelContext
            || publishedModel.ModelRevision != scope.ModelRevision
            || profile.Id != scope.ProfileId || profile.Revision != scope.ProfileRevision
            || profile.HeaderClassId != scope.HeaderClassId)
        {
            return Reject(ErpSettlementIssue.PublicationMismatch, "/publication");
        }

        // The issue list is discarded. Only a null index, or a model missing the header or
        // organization class, leads to rejection.
        var model = PublishedModelCompatibilityAnalyzer.IndexModel(
            publishedModel, PublishedModelEvidenceSource.CurrentModel, new List<PublishedModelCompatibilityIssue>());
        if (model is null || !model.Classes.ContainsKey(scope.HeaderClassId)
            || !model.Classes.ContainsKey(profile.OrganizationClassId))
        {
            return Reject(ErpSettlementIssue.InvalidPublication, "/publication/model");
        }

        // Payments are keyed by header class and record. paymentList keeps the order in which each
        // payment first appears, and that order becomes the output order.
        var payments = new Dictionary<PaymentKey, Payment>();
        var paymentList = new List<Payment>();
        var receiptPins = new Dictionary<ReceiptKey, ErpSettlementReceiptPin>();
        var allocationPins = new Dictionary<AllocationKey, ErpSettlementAllocationPin>();
        // Starting at zero means the first allocation order must be at least 1.
        var lastAllocationOrder = 0L;
        for (var index = 0; index < cut.Allocations.Length; index++) {
            var allocation = cut.Allocations[index];
            var path = Indexed("/cut/allocations", index);
            if (allocation is not
                { Id: var allocationId, Revision: var allocationRevision,
                  Order: var allocationOrder, Receipt: { Reference: { } reference } receipt,
                  ReversesAllocationId: var reverses }
                || reference is not
                   { ReceiptId: var receiptId,
                     Document: { DbVersion: var dbVersion,
                                 AdapterContractVersion: var contract, AdapterVersion: var adapter,
                                 Scope: { } referenceScope } referenceDocument }
                || reference.Order <= 0 || !Id(allocationId) || !Id(allocationRevision)
                || !Id(receiptId) || !Id(receipt.Revision)
                || !ErpPostingReconciliation.ValidDocumentPin(referenceDocument))
            {
                return Reject(ErpSettlementIssue.InvalidAllocation, path);
            }
            // A receipt's document must share the cut's model, organization, snapshot and adapter
            // versions. Its header class may differ from the cut's, as long as the model defines
            // it.
            if (referenceScope.ModelContext != scope.ModelContext
                || referenceScope.ModelRevision != scope.ModelRevision
                || referenceScope.OrganizationId != scope.OrganizationId
                || referenceScope.SnapshotRevision != scope.SnapshotRevision
                || dbVersion != cut.Document.DbVersion || contract != cut.Document.AdapterContractVersion
                || adapter != cut.Document.AdapterVersion
                || !model.Classes.ContainsKey(referenceScope.HeaderClassId))
            {
                return Reject(ErpSettlementIssue.ScopeMismatch, path + "/receipt/reference/document");
            }
            // Allocation orders must strictly increase across the whole cut and must not pass
            // ThroughOrder. For example, with ThroughOrder 5, orders 1, 3, 5 pass, while 1, 3, 3
            // fails at the third allocation.
            if (allocationOrder <= lastAllocationOrder || allocationOrder > cut.ThroughOrder) {
                return Reject(ErpSettlementIssue.AllocationOrderMismatch, path + "/order");
            }
            lastAllocationOrder = allocationOrder;

            var paymentKey = PaymentIdentity(referenceDocument);
            // The payment key covers only class and record. A later allocation for the same
            // payment must therefore carry a document pin equal to the first one seen.
            if (!payments.TryGetValue(paymentKey, out var payment)) {
                payment = new Payment(referenceDocument);
                payments.Add(paymentKey, payment);
                paymentList.Add(payment);
            }
            else if (payment.Document != referenceDocument) {
                return Reject(ErpSettlementIssue.ScopeMismatch, path + "/receipt/reference/document");
            }

            var receiptKey = ReceiptIdentity(receipt);
            // A receipt seen again under the same key must carry an equal pin, so every allocation
            // agrees on one pin per receipt.
            if (receiptPins.TryGetValue(receiptKey, out var existing)) {
                if (existing != receipt) {
                    return Reject(ErpSettlementIssue.ReceiptMismatch, path + "/receipt");
                }
            }
            else {
                receiptPins.Add(receiptKey, receipt);
            }
            // Within one payment, receipt orders never go down, and an equal order must name the
            // same receipt. Orders 2(A), 2(A), 3(B) pass, but 2(A) then 2(B) fails. The first
            // receipt always passes, because orders are above zero.
            if (reference.Order < payment.LastReceiptOrder
                || reference.Order == payment.LastReceiptOrder && reference.ReceiptId != payment.LastReceiptId)
            {
                return Reject(ErpSettlementIssue.AllocationOrderMismatch, path + "/receipt/reference/order");
            }
            payment.LastReceiptOrder = reference.Order;
            payment.LastReceiptId = reference.ReceiptId;

            // Allocation ids only need to be unique within a payment, so two payments may reuse an
            // id.
            var allocationKey = new AllocationKey(paymentKey, allocationId);
            if (allocationPins.ContainsKey(allocationKey)) {
                return Reject(ErpSettlementIssue.DuplicateAllocation, path + "/id");
            }
            // A reversal may only target an allocation of the same payment that appears earlier in
            // the cut, because allocationPins holds only processed entries. That target must not
            // itself be a reversal, and its receipt order must be strictly lower.
            if (reverses is not null) {
                if (!Id(reverses) || !allocationPins.TryGetValue(
                        new AllocationKey(paymentKey, reverses), out var target)
                    || target.ReversesAllocationId is not null
                    || target.Receipt.Reference.Order >= reference.Order)
                {
                    return Reject(ErpSettlementIssue.InvalidReversal, path + "/reversesAllocationId");
                }
            }
            allocationPins.Add(allocationKey, allocation);
        }

        var observations = new Dictionary<AllocationKey, Observation>();
        var outcomes = new Dictionary<ReceiptKey, ErpPostingReceiptOutcome>();
        // A default receipts array means no evidence at all, so every allocation later stays
        // unconfirmed.
        if (!receipts.IsDefault) {
            if (receipts.Length > MaxAllocations) {
                return Reject(ErpSettlementIssue.InvalidSelection, "/receipts");
            }
            var observationCount = 0;
            for (var index = 0; index < receipts.Length; index++) {
                var evidence = receipts[index];
                var path = Indexed("/receipts", index);
                // Each evidence entry must describe the cut's exact document, revision and
                // ThroughOrder.
                if (evidence is not { Pin.Reference.Document.Scope: not null, Allocations: var rows }
                    || evidence.Document != cut.Document)
                {
                    return Reject(ErpSettlementIssue.ScopeMismatch, path + "/document");
                }
                if (evidence.CutRevision != cut.Revision) {
                    return Reject(ErpSettlementIssue.CutMismatch, path + "/cutRevision");
                }
                if (evidence.ThroughOrder != cut.ThroughOrder) {
                    return Reject(ErpSettlementIssue.CutMismatch, path + "/throughOrder");
                }
                var receiptKey = ReceiptIdentity(evidence.Pin);
                // The evidence pin must equal a receipt pin that the cut selected, and each
                // receipt may report only once.
                if (!Id(evidence.Pin.Reference.ReceiptId) || !receiptPins.TryGetValue(receiptKey, out var selected)
                    || selected != evidence.Pin || !Enum.IsDefined(evidence.Outcome))
                {
                    return Reject(ErpSettlementIssue.ReceiptMismatch, path + "/pin");
                }
                if (!outcomes.TryAdd(receiptKey, evidence.Outcome)) {
                    return Reject(ErpSettlementIssue.DuplicateReceipt, path + "/pin");
                }
                if (evidence.Currency != cut.Currency) {
                    return Reject(ErpSettlementIssue.CurrencyMismatch, path + "/currency");
                }
                if (!rows.IsDefault) {
                    // Comparing against the remaining budget, rather than adding to the count,
                    // keeps the sum bounded. After 1000 rows, the next receipt may carry at most
                    // 24.
                    if (rows.Length > MaxAllocations - observationCount) {
                        return Reject(ErpSettlementIssue.InvalidAllocation, path + "/allocations");
                    }
                    observationCount += rows.Length;
                    for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++) {
                        var row = rows[rowIndex];
                        var rowPath = Indexed(path + "/allocations", rowIndex);
                        // A row must belong to this evidence's receipt and must match exactly the
                        // cut allocation with the same payment and id.
                        if (row is not { Pin: { Id: var rowId } pin }
                            || !Id(rowId) || pin.Receipt != evidence.Pin
                            || !allocationPins.TryGetValue(new AllocationKey(receiptKey.Payment, rowId), out var expected)
                            || expected != pin)
                        {
                            return Reject(ErpSettlementIssue.InvalidAllocation, rowPath + "/pin");
                        }
                        if (row.Currency != cut.Currency) {
                            return Reject(ErpSettlementIssue.CurrencyMismatch, rowPath + "/currency");
                        }
                        if (!Amount(row.Amount, out var number)) {
                            return Reject(ErpSettlementIssue.InvalidAmount, rowPath + "/amount");
                        }
                        // One allocation observed twice, even through different receipts, is
                        // rejected.
                        if (!observations.TryAdd(
                                new AllocationKey(receiptKey.Payment, rowId),
                                new Observation(number, row.Amount)))
                        {
                            return Reject(ErpSettlementIssue.DuplicateAllocation, rowPath + "/pin");
                        }
                    }
                }
            }
        }

        // Holds each allocation's resolution, in cut order. Reversals always come after their
        // targets, so a target is already in applied when its reversal is read.
        var applied = new Dictionary<AllocationKey, Resolution>();
        var complete = cut.IsComplete;
        for (var index = 0; index < cut.Allocations.Length; index++) {
            var pin = cut.Allocations[index];
            var path = Indexed("/cut/allocations", index);
            var paymentKey = PaymentIdentity(pin.Receipt.Reference.Document);
            var key = new AllocationKey(paymentKey, pin.Id);
            // Always present, because the first pass registered every payment key.
            var payment = payments[paymentKey];
            var status = ErpSettlementAllocationStatus.Unconfirmed;
            ErpPostingReceiptOutcome? outcome = outcomes.TryGetValue(ReceiptIdentity(pin.Receipt), out var found)
                ? found
                : null;
            LegacyValue? wireAmount = null;
            // With no observation the amount stays default and the status stays Unconfirmed.
            AnalyticalNumber amount = default;
            if (observations.TryGetValue(key, out var observation)) {
                amount = observation.Amount;
                wireAmount = observation.WireAmount;
                // Failed or rolled-back receipts resolve the allocation as not applied, which still
                // counts as confirmed. Any other outcome, or a row with no observation, leaves it
                // unconfirmed.
                if (outcome is ErpPostingReceiptOutcome.Failed or ErpPostingReceiptOutcome.RolledBack) {
                    status = ErpSettlementAllocationStatus.NotApplied;
                }
                else if (outcome == ErpPostingReceiptOutcome.Completed) {
                    if (pin.ReversesAllocationId is null) {
                        status = ErpSettlementAllocationStatus.Applied;
                        payment.Applied = payment.Applied.Add(amount);
                    }
                    else {
                        // The indexer cannot miss, because the first pass checked that the target
                        // precedes this reversal. A target that is still Unconfirmed matches
                        // neither branch below, so the reversal also stays Unconfirmed.
                        var target = applied[new AllocationKey(paymentKey, pin.ReversesAllocationId)];
                        if (target.Status == ErpSettlementAllocationStatus.NotApplied) {
                            return Reject(
                                ErpSettlementIssue.ContradictoryReversal,
                                path + "/reversesAllocationId");
                        }
                        if (target.Status == ErpSettlementAllocationStatus.Applied) {
                            // Unreversed is shared across reversals of one target. If 100 was
                            // applied, a reversal of 60 leaves 40, and a further reversal of 50
                            // would go negative and be rejected.
                            var remaining = target.Unreversed.Subtract(amount);
                            if (remaining.Coefficient.Sign < 0) {
                                return Reject(
                                    ErpSettlementIssue.ExcessReversal,
                                    path + "/reversesAllocationId");
                            }
                            target.Unreversed = remaining;
                            status = ErpSettlementAllocationStatus.Reversed;
                            // The payment's net applied total is reduced by the same amount as the
                            // target's unreversed balance.
                            payment.Applied = payment.Applied.Subtract(amount);
                        }
                    }
                }
            }
            // complete starts from the cut's own flag, and any one unconfirmed allocation clears
            // it.
            if (status == ErpSettlementAllocationStatus.Unconfirmed) {
                complete = false;
            }
            // Every resolution stores its observed amount as the starting unreversed balance, but
            // only Applied targets are ever reduced.
            applied.Add(key, new Resolution(status, amount));
            payment.Allocations.Add(new ErpSettlementAllocationResult(pin, status, outcome, wireAmount));
        }

        // credited is the sum of each payment's net applied amount, including its reversals.
        var credited = default(AnalyticalNumber);
        var paymentsBuilder = ImmutableArray.CreateBuilder<ErpSettlementPaymentResult>(paymentList.Count);
        foreach (var payment in paymentList) {
            credited = credited.Add(payment.Applied);
            paymentsBuilder.Add(new ErpSettlementPaymentResult(
                payment.Document, Text(payment.Applied), [.. payment.Allocations]));
        }

        // For example, if 100 is due and 130 is credited, the remainder is -30.
        var remainder = amountDue.Subtract(credited);
        var settlementStatus = ErpSettlementStatus.Incomplete;
        LegacyValue? remainderAmount = null;
        LegacyValue? creditAmount = null;
        // When the cut is incomplete, the status stays Incomplete, and remainder and credit stay
        // null, while credited is still reported.
        if (complete) {
            remainderAmount = Text(remainder);
            if (remainder.Coefficient.Sign < 0) {
                // With -30, AllowCreditBalance reports Credit and keeps the remainder at -30.
                if (cut.CreditPolicy == ErpSettlementCreditPolicy.AllowCreditBalance) {
                    settlementStatus = ErpSettlementStatus.Credit;
                }
                else {
                    // Any other policy reports UnresolvedOverpayment. The remainder is replaced by
                    // the default number's text, and the 30 excess goes to creditAmount.
                    settlementStatus = ErpSettlementStatus.UnresolvedOverpayment;
                    remainderAmount = Text(default);
                    creditAmount = Text(credited.Subtract(amountDue));
                }
            }
            else {
                // A zero remainder is Settled. Nothing credited is Unpaid. Otherwise it is
                // Partial, so 100 due with 40 credited is Partial with a remainder of 60.
                settlementStatus = remainder.Coefficient.IsZero ? ErpSettlementStatus.Settled
                    : credited.Coefficient.IsZero ? ErpSettlementStatus.Unpaid
                    : ErpSettlementStatus.Partial;
            }
        }
        return new ErpSettlementResult(new ErpSettlementStatement(
            cut, settlementStatus, paymentsBuilder.MoveToImmutable(),
            Text(credited), remainderAmount, creditAmount), null);
    }

    /// <summary>
    /// Every id check in this class goes through OpaqueQueryToken.IsValid.
    /// </summary>
    private static bool Id(string? value) => OpaqueQueryToken.IsValid(value);

    /// <summary>
    /// The amount is parsed from the value's string, and any negative sign fails the check.
    /// </summary>
    private static bool Amount(LegacyValue value, out AnalyticalNumber number) =>
        AnalyticalNumber.TryParse(value.GetString(), out number)
        && number.Coefficient.Sign >= 0;

    /// <summary>
    /// Formats at the number's own scale with invariant culture, so the digits kept follow the
    /// value's scale.
    /// </summary>
    private static LegacyValue Text(AnalyticalNumber value) =>
        LegacyValue.FromText(value.ToInvariantString(value.Scale));

    /// <summary>
    /// Invariant formatting keeps index text free of culture-specific digits.
    /// </summary>
    private static string Indexed(string path, int i) => FormattableString.Invariant($"{path}/{i}");

    /// <summary>
    /// A rejected result carries a diagnostic and no statement.
    /// </summary>
    private static ErpSettlementResult Reject(ErpSettlementIssue issue, string path) =>
        new(null, new ErpSettlementDiagnostic(issue, path));

    /// <summary>
    /// Only header class and record identify a payment. The other pin fields are compared
    /// separately in the first pass.
    /// </summary>
    private static PaymentKey PaymentIdentity(ErpPostingDocumentPin payment) =>
        new(payment.Scope.HeaderClassId, payment.Scope.HeaderRecordId);

    private static ReceiptKey ReceiptIdentity(ErpSettlementReceiptPin receipt) =>
        new(PaymentIdentity(receipt.Reference.Document), receipt.Reference.ReceiptId);

    private readonly record struct PaymentKey(int ClassId, int RecordId);
    private readonly record struct ReceiptKey(PaymentKey Payment, string Id);
    /// <summary>
    /// Has the same shape as ReceiptKey but is a separate type, so receipt and allocation keys
    /// cannot be mixed.
    /// </summary>
    private readonly record struct AllocationKey(PaymentKey Payment, string Id);
    private readonly record struct Observation(AnalyticalNumber Amount, LegacyValue WireAmount);

    /// <summary>
    /// Status is fixed once resolved, while Unreversed shrinks as later reversals of this
    /// allocation are applied.
    /// </summary>
    private sealed class Resolution(ErpSettlementAllocationStatus status, AnalyticalNumber unreversed) {
        internal ErpSettlementAllocationStatus Status { get; } = status;
        internal AnalyticalNumber Unreversed { get; set; } = unreversed;
    }

    /// <summary>
    /// Mutable state shared by both passes. The first pass tracks the last receipt order and id,
    /// and the second accumulates Applied and the allocation results.
    /// </summary>
    private sealed class Payment(ErpPostingDocumentPin document) {
        internal ErpPostingDocumentPin Document { get; } = document;
        internal long LastReceiptOrder { get; set; }
        internal string? LastReceiptId { get; set; }
        internal AnalyticalNumber Applied { get; set; }
        internal List<ErpSettlementAllocationResult> Allocations { get; } = [];
    }
}
