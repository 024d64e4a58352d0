/*
 * Checks a trigger diagnostic publication and a capture of trigger calls against an expected
 * capture pin. When every check passes, it arranges the calls into a tree of invocation nodes;
 * otherwise it returns only a rejection that names the issue and gives a slash-separated path to
 * the offending input. Decode runs its checks in a fixed order: selection, publication, capture,
 * size limits, transaction, event declarations and then each call. After that it sorts the calls
 * by order and links each one to its parent. The first failed check ends the review, so later
 * inputs are never examined, and Build then turns the parent-to-children map into nested immutable
 * nodes.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Decode fills exactly one of the two members: Tree on success, Rejection on the first failed
/// check.
/// </summary>
public sealed record TriggerDiagnosticReviewResult(
    TriggerDiagnosticTree? Tree, TriggerDiagnosticRejection? Rejection);

public static class TriggerDiagnosticReview
{
    public const int MaxEvents = 256, MaxCalls = 1024;
    public const int MaxDepth = 24, MaxIdentifierCharacters = 128;

    public static TriggerDiagnosticReviewResult Decode(
        TriggerDiagnosticPublication? publication,
        TriggerCapturePin? expected,
        TriggerCapture? capture)
    {
        // The expected pin is checked first because later steps compare the publication, the
        // capture, every call and every parent against it.
        if (expected?.Scope is not { Revision: not null } scope ||
            scope.AdapterContractVersion <= 0 ||
            expected.TransactionId == Guid.Empty ||
            expected.SourceId == Guid.Empty ||
            !Enum.IsDefined(scope.DbVersion) || !ValidId(expected.OperationId) ||
            !ValidId(scope.PublicationScope) || !ValidId(scope.Revision.ModelRevision) ||
            !ValidId(scope.Revision.ContractVersion) ||
            !ValidId(scope.DatabaseRevision) ||
            !ValidId(scope.AdapterVersion))
            return Reject(TriggerDiagnosticIssue.InvalidSelection, "/selection");
        // A null publication also lands here, because the null-conditional yields null and null !=
        // false is true; a default Events array is rejected too.
        if (publication?.Events.IsDefault != false)
            return Reject(TriggerDiagnosticIssue.InvalidPublication, "/publication");
        if (publication.Scope != expected.Scope || publication.OperationId != expected.OperationId)
            return Reject(TriggerDiagnosticIssue.PublicationMismatch, "/publication");
        if (capture?.Calls.IsDefault != false || capture.Transaction is null ||
            !Enum.IsDefined(capture.TransactionCallCoverage) ||
            !Enum.IsDefined(capture.PostCommitCallCoverage))
            return Reject(TriggerDiagnosticIssue.InvalidCapture, "/capture");
        if (capture.Pin != expected)
            return Reject(TriggerDiagnosticIssue.CaptureMismatch, "/capture/pin");
        // Size limits are enforced before the per-item loops, so oversized inputs are refused
        // without walking them.
        if (publication.Events.Length > MaxEvents)
            return Reject(TriggerDiagnosticIssue.EvidenceLimit, "/publication/events");
        if (capture.Calls.Length > MaxCalls)
            return Reject(TriggerDiagnosticIssue.EvidenceLimit, "/capture/calls");

        var transaction = capture.Transaction;
        // Outcome is Unknown exactly when Order is absent, and a present Order must be at least 1.
        // For example, Committed with no order is rejected, and Unknown with order 5 is rejected
        // as well.
        if (!Enum.IsDefined(transaction.Outcome) || transaction.Order is < 1 ||
            (transaction.Outcome == TriggerTransactionOutcome.Unknown) ==
            transaction.Order.HasValue)
            return Reject(TriggerDiagnosticIssue.ContradictoryTransaction, "/capture/transaction");

        // Maps each declared event id, compared ordinally, to its phase; each call must name one
        // of these ids and carry the same phase.
        var events = new Dictionary<string, TriggerEventPhase>(StringComparer.Ordinal);
        for (int i = 0; i < publication.Events.Length; i++)
        {
            var declared = publication.Events[i];
            var pointer = FormattableString.Invariant($"/publication/events/{i}");
            if (declared is null || !ValidId(declared.EventId) ||
                !Enum.IsDefined(declared.Phase))
                return Reject(TriggerDiagnosticIssue.InvalidEventDeclaration, pointer);
            if (!events.TryAdd(declared.EventId, declared.Phase))
                return Reject(TriggerDiagnosticIssue.DuplicateEventDeclaration, pointer);
        }

        var callIds = new HashSet<Guid>();
        // One set holds the transaction order, every call order and every rollback order, so any
        // repeated value anywhere in the capture is reported as AmbiguousOrder.
        var orders = new HashSet<long>();
        if (transaction.Order is { } txOrder) orders.Add(txOrder);
        // Each call is kept with its input index so that rejections raised after sorting still
        // point at the call's original position.
        var reviewed = new (TriggerInvocationEvidence Evidence, int Index)[capture.Calls.Length];
        for (int i = 0; i < capture.Calls.Length; i++)
        {
            var call = capture.Calls[i];
            var pointer = CallPath(i);
            if (call?.Call is null || call.Order <= 0 || call.Call.CallId == Guid.Empty ||
                !ValidId(call.EventId) || !Enum.IsDefined(call.Outcome))
                return Reject(TriggerDiagnosticIssue.InvalidCall, pointer);
            if (call.Call.Capture != expected)
                return Reject(TriggerDiagnosticIssue.ForeignCall, pointer + "/call");
            if (!callIds.Add(call.Call.CallId))
                return Reject(TriggerDiagnosticIssue.DuplicateCall, pointer + "/call");
            if (!events.TryGetValue(call.EventId, out var phase))
                return Reject(TriggerDiagnosticIssue.EventNotPublished, pointer + "/eventId");
            if (call.Phase != phase) return Reject(TriggerDiagnosticIssue.PhaseMismatch, pointer + "/phase");
            if (call.Parent is not null && call.Parent.Capture != expected)
                return Reject(TriggerDiagnosticIssue.ForeignParent, pointer + "/parent");
            if (!orders.Add(call.Order))
                return Reject(TriggerDiagnosticIssue.AmbiguousOrder, pointer + "/order");
            bool postCommit = phase == TriggerEventPhase.PostCommit;
            // && binds tighter than ||. With a commit order of 10, a post-commit call at 12
            // passes, while a post-commit call at 8 or a non-post-commit call at 12 is rejected. A
            // post-commit call is always rejected when the transaction was rolled back.
            if (postCommit && transaction.Outcome == TriggerTransactionOutcome.RolledBack ||
                transaction.Order is { } commitOrder && postCommit != (call.Order > commitOrder))
                return Reject(TriggerDiagnosticIssue.ContradictoryTransaction, pointer + "/phase");
            if (call.Rollback is { } rollback)
            {
                // A rollback must come later than its own call, cannot belong to a post-commit
                // call, and is refused when the transaction committed.
                if (!Enum.IsDefined(rollback.Effect) || rollback.Order <= call.Order ||
                    postCommit || transaction.Outcome == TriggerTransactionOutcome.Committed)
                    return Reject(TriggerDiagnosticIssue.ContradictoryRollback, pointer + "/rollback");
                if (!orders.Add(rollback.Order))
                    return Reject(TriggerDiagnosticIssue.AmbiguousOrder, pointer + "/rollback/order");
            }

            reviewed[i] = (call, i);
        }

        // Orders are unique after the first pass, so the comparison never ties and the unstable
        // sort gives a single result.
        Array.Sort(reviewed, (left, right) => left.Evidence.Order.CompareTo(right.Evidence.Order));
        var roots = new List<TriggerInvocationEvidence>();
        var children = new Dictionary<Guid, List<TriggerInvocationEvidence>>();
        var depths = new Dictionary<Guid, int>();
        // This pass walks the calls in ascending order. Once a post-commit call has been seen, no
        // earlier-phase call may follow, and once any rollback has been seen, no post-commit call
        // may follow.
        bool postSeen = false, rolledBack = false;
        foreach (var (call, original) in reviewed)
        {
            var pointer = CallPath(original);
            if (call.Phase == TriggerEventPhase.PostCommit)
            {
                if (rolledBack) return Reject(TriggerDiagnosticIssue.ContradictoryTransaction, pointer + "/phase");
                postSeen = true;
            }
            else if (postSeen)
                return Reject(TriggerDiagnosticIssue.ContradictoryTransaction, pointer + "/phase");
            // This flag is set only after the current call's phase check, so a call's own rollback
            // affects only the calls after it.
            rolledBack |= call.Rollback is not null;
            int depth = 1;
            if (call.Parent is { } parent)
            {
                if (!callIds.Contains(parent.CallId))
                    return Reject(TriggerDiagnosticIssue.MissingParent, pointer + "/parent");
                // depths holds only calls with smaller orders, so a parent must precede its child.
                // A call naming itself as parent fails here, which also rules out cycles.
                if (!depths.TryGetValue(parent.CallId, out int parentDepth))
                    return Reject(TriggerDiagnosticIssue.InvalidParentOrder, pointer + "/parent");
                // Roots have depth 1 and each child adds one, so a child of a depth-24 call would
                // reach 25 and be rejected.
                depth = parentDepth + 1;
                if (depth > MaxDepth) return Reject(TriggerDiagnosticIssue.DepthLimit, pointer + "/parent");
                // Lists fill in ascending order, so the children of each parent, like the roots,
                // stay sorted by order.
                if (!children.TryGetValue(parent.CallId, out var list))
                    children.Add(parent.CallId, list = []);
                list.Add(call);
            }
            else roots.Add(call);
            depths.Add(call.Call.CallId, depth);
        }

        return new TriggerDiagnosticReviewResult(new(
            expected, transaction, capture.TransactionCallCoverage, capture.PostCommitCallCoverage,
            Build(roots, children)), null);
    }

    /// <summary>
    /// A valid identifier is non-null, passes the opaque-token check with the 128-character limit,
    /// and contains no control characters.
    /// </summary>
    private static bool ValidId(string? value) => value is not null &&
        OpaqueQueryToken.IsValid(value, MaxIdentifierCharacters) &&
        !value.Any(char.IsControl);
    private static string CallPath(int index) => FormattableString.Invariant($"/capture/calls/{index}");
    private static TriggerDiagnosticReviewResult Reject(TriggerDiagnosticIssue issue, string pointer) =>
        new(null, new(issue, pointer));
    /// <summary>
    /// The recursion descends once per tree level, and MaxDepth bounds the number of levels. Calls
    /// with no entry in children get an empty child array.
    /// </summary>
    private static ImmutableArray<TriggerDiagnosticNode> Build(
        List<TriggerInvocationEvidence> siblings,
        Dictionary<Guid, List<TriggerInvocationEvidence>> children) =>
        siblings.Select(call => new TriggerDiagnosticNode(
            call.Call.CallId, call.Parent?.CallId, call.EventId, call.Phase, call.Order,
            call.Outcome, call.Rollback, children.TryGetValue(call.Call.CallId, out var next)
                ? Build(next, children)
                : []))
            .ToImmutableArray();
}
