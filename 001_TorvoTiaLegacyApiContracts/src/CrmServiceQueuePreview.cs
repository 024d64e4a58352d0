/*
 * Builds a preview that proposes a queue and an assignee for each eligible case of one published
 * case class. Evaluate checks the request, the publication and the class, and then the case, queue
 * and policy snapshots, which must all carry the request's scope and revisions. IndexQueues builds
 * the queue slot balances and BindRules collects the fields that any criterion reads. Cases are
 * then routed in their given order through Route, which picks a rule and a member with BestRank
 * and lowers the shared QueueBalance slots, so an earlier case can leave a later one at capacity.
 * The first invalid input rejects the whole preview with one code and path, and no decisions are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static class CrmServiceQueuePreview
{
    public static CrmQueuePreviewResult Evaluate(
        SavedFilterPublication publication,
        CrmQueuePreviewRequest request,
        CrmRoutingCaseSnapshot cases,
        CrmServiceQueueSnapshot queues,
        CrmQueueRoutingPolicy policy)
    {
        // The request is rejected unless its scope is present with a nonzero case class and all
        // five tokens pass OpaqueQueryToken.IsValid. The scope bound here is reused by every later
        // check.
        if (request is not { Scope: { CaseClassId: not 0 } scope } ||
            !OpaqueQueryToken.IsValid(scope.ModelContext) ||
            !OpaqueQueryToken.IsValid(scope.ModelRevision) ||
            !OpaqueQueryToken.IsValid(request.CaseRevision) ||
            !OpaqueQueryToken.IsValid(request.QueueRevision) ||
            !OpaqueQueryToken.IsValid(request.PolicyRevision))
        {
            return Reject("INVALID_QUEUE_PREVIEW_REQUEST", "/request");
        }

        // The publication must carry a class list and must match the requested model context and
        // revision exactly.
        if (publication is not { Model.Classes: { } publishedClasses } ||
            publication.ModelContext != scope.ModelContext ||
            publication.Model.ModelRevision != scope.ModelRevision)
        {
            return Reject("QUEUE_PUBLICATION_MISMATCH", "/publication");
        }

        // Take(2) is enough to tell one match from several. The list pattern below accepts exactly
        // one class, so a missing id or a duplicate id both reject, and the class's own
        // ModelRevision must also equal the scope's.
        var matchingClasses = publishedClasses.Where(item => item?.Id == scope.CaseClassId).Take(2).ToArray();
        if (matchingClasses is not [{ ModelRevision: var publishedRevision } caseClass] ||
            publishedRevision != scope.ModelRevision ||
            !NativeReadPayload.IsValidClass(caseClass, scope.CaseClassId))
        {
            return Reject("INVALID_QUEUE_CASE_CLASS", "/publication/model");
        }

        // IsDefault != false is true both when the snapshot is null and when its array is default,
        // so each of these three checks covers both cases. An empty but non-default array passes.
        if (cases?.EligibleCasesInOrder.IsDefault != false)
        {
            return Reject("MISSING_QUEUE_CASES", "/cases");
        }

        if (queues?.Queues.IsDefault != false)
        {
            return Reject("MISSING_SERVICE_QUEUES", "/queues");
        }

        if (policy?.Rules.IsDefault != false)
        {
            return Reject("MISSING_QUEUE_POLICY", "/policy");
        }

        // Pins are checked in the order cases, queues, policy, and ?? stops at the first mismatch,
        // so only one diagnostic is reported.
        var pinDiagnostic = CheckPin(scope, request.CaseRevision, cases.Scope, cases.Revision, "/cases")
            ?? CheckPin(scope, request.QueueRevision, queues.Scope, queues.Revision, "/queues")
            ?? CheckPin(scope, request.PolicyRevision, policy.Scope, policy.Revision, "/policy");
        if (pinDiagnostic is not null)
        {
            return new CrmQueuePreviewResult(null, pinDiagnostic);
        }

        // Case fields are looked up by exact, case-sensitive name. criteriaFields ends up holding
        // only the fields that some rule criterion reads, and queueBalances holds one mutable slot
        // balance per queue key.
        var caseFields = caseClass.Fields.ToDictionary(field => field.Name, StringComparer.Ordinal);
        var criteriaFields = new Dictionary<string, ClassField>(StringComparer.Ordinal);
        var queueBalances = new Dictionary<string, QueueBalance>(StringComparer.Ordinal);
        // Queues are indexed before rules are bound, so a bad queue is reported even if the policy
        // is also invalid. Neither step uses the other's output.
        var bindDiagnostic = IndexQueues(queues.Queues, queueBalances)
            ?? BindRules(policy.Rules, caseFields, criteriaFields);
        if (bindDiagnostic is not null)
        {
            return new CrmQueuePreviewResult(null, bindDiagnostic);
        }

        // The builder's capacity equals the case count, which MoveToImmutable requires at the end.
        // Every iteration either adds one decision or returns early.
        var decisions = ImmutableArray.CreateBuilder<CrmCaseRoutingDecision>(cases.EligibleCasesInOrder.Length);
        var caseIds = new HashSet<int>();
        for (var caseIndex = 0; caseIndex < cases.EligibleCasesInOrder.Length; caseIndex++)
        {
            var casePath = $"/cases/eligibleCasesInOrder/{caseIndex}";
            // Each case needs a nonzero id that is unique in the snapshot and a non-null value
            // map. A failure on any case discards the decisions already built.
            if (cases.EligibleCasesInOrder[caseIndex] is not { Id: not 0, Values: { } values } sourceCase ||
                !caseIds.Add(sourceCase.Id))
            {
                return Reject("INVALID_QUEUE_CASE", casePath);
            }

            if (ReadCriteriaValues(values, criteriaFields) is not { } criteriaValues)
            {
                return Reject("INVALID_QUEUE_CASE_VALUES", casePath + "/values");
            }

            // Route updates queueBalances in place, so the routing outcome depends on the order of
            // EligibleCasesInOrder.
            decisions.Add(Route(sourceCase.Id, criteriaValues, policy.Rules, queueBalances));
        }

        return new CrmQueuePreviewResult(new CrmQueuePreviewReport(request, decisions.MoveToImmutable()), null);
    }

    private static CrmQueuePreviewDiagnostic? CheckPin(
        CrmQueueScope scope,
        string revision,
        CrmQueueScope suppliedScope,
        string suppliedRevision,
        string path)
    {
        // Scope is compared before revision, so when both differ the scope mismatch is the one
        // reported.
        if (scope != suppliedScope)
        {
            return new CrmQueuePreviewDiagnostic("QUEUE_SCOPE_MISMATCH", path + "/scope");
        }

        return revision != suppliedRevision
            ? new CrmQueuePreviewDiagnostic("QUEUE_REVISION_MISMATCH", path + "/revision")
            : null;
    }

    private static CrmQueuePreviewDiagnostic? IndexQueues(
        ImmutableArray<CrmServiceQueue> queues,
        Dictionary<string, QueueBalance> balances)
    {
        for (var queueIndex = 0; queueIndex < queues.Length; queueIndex++)
        {
            var path = $"/queues/queues/{queueIndex}";
            // A null AvailableSlots passes and is never lowered or treated as full by Route, so it
            // acts as unlimited. Negative counts, a default member array, an invalid key or a key
            // already indexed reject the queue.
            if (queues[queueIndex] is not { AvailableSlots: null or >= 0 } queue ||
                queue.Members.IsDefault ||
                !OpaqueQueryToken.IsValid(queue.QueueKey) ||
                balances.ContainsKey(queue.QueueKey))
            {
                return new CrmQueuePreviewDiagnostic("INVALID_SERVICE_QUEUE", path);
            }

            var memberSlots = new Dictionary<string, int?>(StringComparer.Ordinal);
            for (var memberIndex = 0; memberIndex < queue.Members.Length; memberIndex++)
            {
                // Member keys must be unique within one queue, but the same assignee may appear in
                // several queues with separate slot counts.
                if (queue.Members[memberIndex] is not { AvailableSlots: null or >= 0 } member ||
                    !OpaqueQueryToken.IsValid(member.AssigneeKey) ||
                    !memberSlots.TryAdd(member.AssigneeKey, member.AvailableSlots))
                {
                    return new CrmQueuePreviewDiagnostic("INVALID_QUEUE_MEMBER", $"{path}/members/{memberIndex}");
                }
            }

            balances.Add(queue.QueueKey, new QueueBalance(queue.AvailableSlots, memberSlots));
        }

        return null;
    }

    private static CrmQueuePreviewDiagnostic? BindRules(
        ImmutableArray<CrmQueueRoutingRule> rules,
        Dictionary<string, ClassField> fields,
        Dictionary<string, ClassField> criteriaFields)
    {
        var ruleKeys = new HashSet<string>(StringComparer.Ordinal);
        for (var ruleIndex = 0; ruleIndex < rules.Length; ruleIndex++)
        {
            var rulePath = $"/policy/rules/{ruleIndex}";
            // Rule keys are unique across the whole policy. QueueKey is only checked as a token
            // here, and a key with no supplied queue is reported per case by Route as
            // QueueNotSupplied.
            if (rules[ruleIndex] is not { Criteria.IsDefault: false, Assignees.IsDefault: false } rule ||
                !OpaqueQueryToken.IsValid(rule.RuleKey) ||
                !OpaqueQueryToken.IsValid(rule.QueueKey) ||
                !ruleKeys.Add(rule.RuleKey))
            {
                return new CrmQueuePreviewDiagnostic("INVALID_QUEUE_RULE", rulePath);
            }

            var eligibilityFields = new HashSet<string>(StringComparer.Ordinal);
            for (var criterionIndex = 0; criterionIndex < rule.Criteria.Length; criterionIndex++)
            {
                // Each criterion must name a field of the case class, at most once per rule, with
                // a value that MatchesField accepts for that field. A rule with no criteria passes
                // here and later matches every case.
                if (rule.Criteria[criterionIndex] is not { Field: { } fieldName } criterion ||
                    !fields.TryGetValue(fieldName, out var field) ||
                    !eligibilityFields.Add(fieldName) ||
                    !ExchangeFieldProjection.MatchesField(field, criterion.Value))
                {
                    return new CrmQueuePreviewDiagnostic(
                        "INVALID_QUEUE_CRITERION",
                        $"{rulePath}/criteria/{criterionIndex}");
                }

                // TryAdd keeps the first entry when several rules test the same field. The value
                // is the same ClassField from fields either way.
                criteriaFields.TryAdd(fieldName, field);
            }

            var assigneeKeys = new HashSet<string>(StringComparer.Ordinal);
            // Assignee keys are unique within a rule. Whether they are members of the rule's queue
            // is not checked until Route.
            for (var assigneeIndex = 0; assigneeIndex < rule.Assignees.Length; assigneeIndex++)
            {
                if (rule.Assignees[assigneeIndex] is not { } assignee ||
                    !OpaqueQueryToken.IsValid(assignee.AssigneeKey) ||
                    !assigneeKeys.Add(assignee.AssigneeKey))
                {
                    return new CrmQueuePreviewDiagnostic(
                        "INVALID_RULE_ASSIGNEE",
                        $"{rulePath}/assignees/{assigneeIndex}");
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns only the case values for fields that some criterion reads, or null if any such value
    /// fails MatchesField or any such field is missing. Keys that no criterion reads, including
    /// null keys, are skipped.
    /// </summary>
    private static Dictionary<string, LegacyValue>? ReadCriteriaValues(
        IReadOnlyDictionary<string, LegacyValue> values,
        Dictionary<string, ClassField> criteriaFields)
    {
        var criteriaValues = new Dictionary<string, LegacyValue>(criteriaFields.Count, StringComparer.Ordinal);
        foreach (var (fieldName, value) in values)
        {
            if (fieldName is null ||
                !criteriaFields.TryGetValue(fieldName, out var field))
            {
                continue;
            }

            if (!ExchangeFieldProjection.MatchesField(field, value) ||
                !criteriaValues.TryAdd(fieldName, value))
            {
                return null;
            }
        }

        // Requiring a value for every criteria field means the values[criterion.Field] lookups in
        // Route cannot miss, even for rules the case does not match.
        return criteriaValues.Count == criteriaFields.Count ? criteriaValues : null;
    }

    private static CrmCaseRoutingDecision Route(
        int caseId,
        Dictionary<string, LegacyValue> values,
        ImmutableArray<CrmQueueRoutingRule> rules,
        Dictionary<string, QueueBalance> queues)
    {
        // A rule matches when every criterion equals the case value, and among matches the best
        // rank wins. For example, priority 1 with no tie-break beats priority 2.
        var matches = BestRank(
            rules.Where(rule => rule.Criteria.All(criterion => values[criterion.Field].Equals(criterion.Value))),
            rule => rule.Rank);
        if (matches.Length == 0)
        {
            return new CrmCaseRoutingDecision(
                caseId,
                null,
                null,
                null,
                CrmQueueRoutingReason.NoMatchingRule,
                ImmutableArray<string>.Empty);
        }

        // Ambiguous outcomes list keys in ordinal order, so the output does not depend on rule
        // order, and they consume no slots.
        if (matches.Length > 1)
        {
            return new CrmCaseRoutingDecision(
                caseId,
                null,
                null,
                null,
                CrmQueueRoutingReason.AmbiguousRule,
                [.. matches.Select(rule => rule.RuleKey).Order(StringComparer.Ordinal)]);
        }

        var winningRule = matches[0];
        var ruleKey = winningRule.RuleKey;
        var queueKey = winningRule.QueueKey;
        if (!queues.TryGetValue(queueKey, out var queue))
        {
            return new CrmCaseRoutingDecision(
                caseId,
                ruleKey,
                null,
                null,
                CrmQueueRoutingReason.QueueNotSupplied,
                ImmutableArray<string>.Empty);
        }
        // Only a count of exactly zero is full; null never blocks.
        if (queue.AvailableSlots == 0)
        {
            return new CrmCaseRoutingDecision(
                caseId,
                ruleKey,
                queueKey,
                null,
                CrmQueueRoutingReason.QueueAtCapacity,
                ImmutableArray<string>.Empty);
        }

        // Rule assignees that are not members of the winning queue are dropped silently.
        // NoListedQueueMember is returned only when none remain.
        var listedMembers = winningRule.Assignees
            .Where(assignee => queue.MemberSlots.ContainsKey(assignee.AssigneeKey))
            .ToArray();
        if (listedMembers.Length == 0)
        {
            return new CrmCaseRoutingDecision(
                caseId,
                ruleKey,
                queueKey,
                null,
                CrmQueueRoutingReason.NoListedQueueMember,
                ImmutableArray<string>.Empty);
        }

        // Members with null slots count as available. A zero balance excludes a member before
        // ranking, so a lower-ranked member with slots can win.
        var availableMembers = BestRank(
            listedMembers.Where(member => queue.MemberSlots[member.AssigneeKey] != 0),
            member => member.Rank);
        if (availableMembers.Length == 0)
        {
            return new CrmCaseRoutingDecision(
                caseId,
                ruleKey,
                queueKey,
                null,
                CrmQueueRoutingReason.MembersAtCapacity,
                ImmutableArray<string>.Empty);
        }

        if (availableMembers.Length > 1)
        {
            return new CrmCaseRoutingDecision(
                caseId,
                ruleKey,
                queueKey,
                null,
                CrmQueueRoutingReason.AmbiguousAssignee,
                [.. availableMembers.Select(assignee => assignee.AssigneeKey).Order(StringComparer.Ordinal)]);
        }

        // Both balances are lowered only on a proposal. Example: a queue with 1 slot proposes this
        // case and drops to 0, so the next case routed to it gets QueueAtCapacity.
        var assigneeKey = availableMembers[0].AssigneeKey;
        if (queue.AvailableSlots is { } queueSlots)
        {
            queue.AvailableSlots = queueSlots - 1;
        }

        if (queue.MemberSlots[assigneeKey] is { } memberSlots)
        {
            queue.MemberSlots[assigneeKey] = memberSlots - 1;
        }

        return new CrmCaseRoutingDecision(
            caseId,
            ruleKey,
            queueKey,
            assigneeKey,
            CrmQueueRoutingReason.Proposed,
            ImmutableArray<string>.Empty);
    }

    /// <summary>
    /// Keeps the entries with the lowest Priority, then, if there are two or more and all have a
    /// TieBreakOrder, narrows them to the lowest one. Example: A (1, tie 5), B (1, tie 3) and C (2)
    /// give [B]; if A had no tie-break, [A, B] is returned and the caller reports ambiguity. Empty
    /// input gives an empty array because MinBy yields null when there are no groups.
    /// </summary>
    private static T[] BestRank<T>(IEnumerable<T> entries, Func<T, CrmRoutingRank> rank)
    {
        var group = entries.GroupBy(entry => rank(entry).Priority)
            .MinBy(group => group.Key);
        var ranked = group?.ToArray() ?? [];
        if (ranked.Length < 2 || ranked.Any(entry => rank(entry).TieBreakOrder is null))
        {
            return ranked;
        }

        var tieBreak = ranked.Min(entry => rank(entry).TieBreakOrder);
        return ranked.Where(entry => rank(entry).TieBreakOrder == tieBreak).ToArray();
    }

    private static CrmQueuePreviewResult Reject(string code, string path) =>
        new(null, new CrmQueuePreviewDiagnostic(code, path));

    /// <summary>
    /// Holds the remaining capacity of one queue and its members during a single Evaluate call.
    /// IndexQueues creates it and Route changes it, with null meaning no limit.
    /// </summary>
    private sealed class QueueBalance
    {
        public QueueBalance(int? availableSlots, Dictionary<string, int?> memberSlots)
        {
            AvailableSlots = availableSlots;
            MemberSlots = memberSlots;
        }

        public int? AvailableSlots { get; set; }

        public Dictionary<string, int?> MemberSlots { get; }
    }
}
