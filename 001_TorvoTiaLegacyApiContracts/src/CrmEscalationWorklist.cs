/*
 * Builds an escalation worklist for a batch of CRM cases against a pinned timing policy and
 * escalation policy. Evaluate checks the request, both policies, every level and every case pin up
 * front, and on the first failure returns that diagnostic with no report. Each case then goes, in
 * CaseKey order, to EvaluateCase, which runs CrmTimingPreview for the case's SLA timing, checks
 * its acknowledgements and decides which levels have come due. A problem at that stage gives that
 * case an Unavailable decision instead of failing the whole batch. Due levels from all cases end
 * up in one worklist sorted by trigger time.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public static class CrmEscalationWorklist
{
    public static CrmEscalationResult Evaluate(
        CrmEscalationRequest? request,
        CrmTimingPolicy? timingPolicy,
        CrmEscalationPolicy? escalationPolicy,
        ImmutableArray<CrmEscalationCaseInput> cases)
    {
        // Every token in the scope and both requested revisions must pass
        // OpaqueQueryToken.IsValid; a null request or scope fails here too.
        if (request?.Scope is not { } scope
            || !OpaqueQueryToken.IsValid(scope.ModelContext)
            || !OpaqueQueryToken.IsValid(scope.ModelRevision)
            || !OpaqueQueryToken.IsValid(scope.ScopeKey)
            || !OpaqueQueryToken.IsValid(request.TimingPolicyRevision)
            || !OpaqueQueryToken.IsValid(request.EscalationPolicyRevision))
            return new CrmEscalationResult(null, new CrmTimingDiagnostic("INVALID_ESCALATION_REQUEST", "/request"));
        if (timingPolicy is null)
            return new CrmEscalationResult(null, new CrmTimingDiagnostic("MISSING_POLICY", "/timingPolicy"));
        if (timingPolicy.Scope != scope)
            return new CrmEscalationResult(null, new CrmTimingDiagnostic("SCOPE_MISMATCH", "/timingPolicy/scope"));
        if (timingPolicy.Revision != request.TimingPolicyRevision)
            return new CrmEscalationResult(null, new CrmTimingDiagnostic("POLICY_REVISION_MISMATCH", "/timingPolicy/revision"));
        // A null policy makes the lifted comparison null != false, which is true, so a missing
        // policy and a default Levels array both land here.
        if (escalationPolicy?.Levels.IsDefault != false)
            return new CrmEscalationResult(null, new CrmTimingDiagnostic("MISSING_ESCALATION_POLICY", "/escalationPolicy"));
        if (escalationPolicy.Scope != scope)
            return new CrmEscalationResult(null, new CrmTimingDiagnostic("SCOPE_MISMATCH", "/escalationPolicy/scope"));
        if (escalationPolicy.Revision != request.EscalationPolicyRevision)
            return new CrmEscalationResult(null, new CrmTimingDiagnostic("ESCALATION_REVISION_MISMATCH", "/escalationPolicy/revision"));
        if (escalationPolicy.TimingPolicyRevision != request.TimingPolicyRevision)
            return new CrmEscalationResult(null, new CrmTimingDiagnostic("POLICY_REVISION_MISMATCH", "/escalationPolicy/timingPolicyRevision"));
        // Level keys compare ordinally, so keys differing only in case are distinct levels.
        var levels = new Dictionary<string, CrmEscalationLevel>(StringComparer.Ordinal);
        for (var index = 0; index < escalationPolicy.Levels.Length; index++)
        {
            var level = escalationPolicy.Levels[index];
            var pointer = $"/escalationPolicy/levels/{index}";
            // A level needs a valid key, a non-negative delay and a destination with a valid
            // queue; an assignee is optional but must be a valid token when present.
            if (level is null || !OpaqueQueryToken.IsValid(level.LevelKey)
                || level.DelayAfterSla is not { } delay || delay < TimeSpan.Zero
                || level.Destination is not { } destination
                || !OpaqueQueryToken.IsValid(destination.QueueKey)
                || destination.AssigneeKey is not null && !OpaqueQueryToken.IsValid(destination.AssigneeKey))
                return new CrmEscalationResult(null, new CrmTimingDiagnostic("INVALID_ESCALATION_LEVEL", pointer));
            if (!levels.TryAdd(level.LevelKey, level))
                return new CrmEscalationResult(null, new CrmTimingDiagnostic("AMBIGUOUS_ESCALATION_LEVEL", pointer));
        }
        // Level validation runs before the cases check, so a broken policy is reported ahead of
        // missing cases.
        if (cases.IsDefault)
            return new CrmEscalationResult(null, new CrmTimingDiagnostic("MISSING_ESCALATION_CASES", "/cases"));
        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < cases.Length; index++)
        {
            var item = cases[index];
            // Each case needs a scoped input pin with a valid case key, input revision and
            // acknowledgement revision.
            if (item?.Input is not { Scope: not null } pin || !OpaqueQueryToken.IsValid(item.Input.CaseKey)
                || !OpaqueQueryToken.IsValid(item.Input.InputRevision) || !OpaqueQueryToken.IsValid(item.AcknowledgementRevision))
                return new CrmEscalationResult(null, new CrmTimingDiagnostic("INVALID_ESCALATION_CASE_PIN", $"/cases/{index}/input"));
            if (pin.Scope != scope)
                return new CrmEscalationResult(null, new CrmTimingDiagnostic("SCOPE_MISMATCH", $"/cases/{index}/input/scope"));
            if (!keys.Add(item.Input.CaseKey))
                return new CrmEscalationResult(null, new CrmTimingDiagnostic("AMBIGUOUS_ESCALATION_CASE", $"/cases/{index}/input/caseKey"));
        }
        // Checked once for the whole batch and passed to every case; it only surfaces when a
        // level's trigger time is actually calculated.
        var calendarIssue = CrmTimingPreview.CheckCalendar(timingPolicy.Calendar);
        // Capacity equals the case count and MoveToImmutable throws unless the count matches, so
        // EvaluateCase must return exactly one decision per case.
        var decisions = ImmutableArray.CreateBuilder<CrmEscalationCaseDecision>(cases.Length);
        var items = ImmutableArray.CreateBuilder<CrmEscalationWorkItem>();
        // Sorting by CaseKey makes decisions independent of input order.
        foreach (var item in cases.OrderBy(static item => item.Input.CaseKey, StringComparer.Ordinal))
            decisions.Add(EvaluateCase(request, timingPolicy, levels, item, calendarIssue, items));
        return new CrmEscalationResult(
            new CrmEscalationReport(request, decisions.MoveToImmutable(),
                [.. items.OrderBy(static item => item.TriggerAt)
                    .ThenBy(static item => item.Input.CaseKey, StringComparer.Ordinal)
                    .ThenBy(static item => item.LevelKey, StringComparer.Ordinal)]),
            null);
    }

    private static CrmEscalationCaseDecision EvaluateCase(
        CrmEscalationRequest request,
        CrmTimingPolicy policy,
        Dictionary<string, CrmEscalationLevel> levels,
        CrmEscalationCaseInput item,
        CrmTimingDiagnostic? calendarIssue,
        ImmutableArray<CrmEscalationWorkItem>.Builder worklist)
    {
        // Shared builder for failure decisions; Closed and Cancelled reuse it and override
        // Disposition with a with-expression.
        var unavailable = (CrmSlaTiming? sla, CrmTimingDiagnostic? issue)
            => new CrmEscalationCaseDecision(item.Input, item.AcknowledgementRevision,
                CrmEscalationCaseDisposition.Unavailable, sla, issue);
        // All cases are previewed at the one EvaluatedAt instant of the request.
        var previewRequest = new CrmTimingPreviewRequest(item.Input, request.TimingPolicyRevision, request.EvaluatedAt, null);
        var preview = CrmTimingPreview.Evaluate(previewRequest, policy, item.Case, null);
        if (preview.Report is not { } report)
            return unavailable(null, preview.Diagnostic);
        // A closed case keeps its SLA timing and diagnostic for reporting but produces no work
        // items.
        if (report.CaseState == CrmCaseTimingState.Closed)
            return unavailable(report.Sla.Timing, report.Sla.Diagnostic) with
            {
                Disposition = CrmEscalationCaseDisposition.Closed,
            };
        // A cancelled case drops SLA details entirely.
        if (report.CaseState == CrmCaseTimingState.Cancelled)
            return unavailable(null, null) with { Disposition = CrmEscalationCaseDisposition.Cancelled };
        if (report.Sla.Timing is not { } sla)
            return unavailable(null, report.Sla.Diagnostic);
        // Acknowledgements must be present with an initialized Entries array; an empty array is
        // accepted and means nothing is acknowledged.
        if (item.Acknowledgements is not { Entries.IsDefault: false } acknowledgement)
            return unavailable(sla, new("MISSING_ESCALATION_ACKNOWLEDGEMENTS", "/acknowledgements"));
        // Reuses the preview's evidence check so the acknowledgement window is held to the same
        // pin and timing rules as other evidence.
        if (CrmTimingPreview.CheckEvidence(previewRequest, acknowledgement.Input, acknowledgement.Window, "/acknowledgements") is { } evidenceIssue)
            return unavailable(sla, evidenceIssue);
        if (acknowledgement.Revision != item.AcknowledgementRevision)
            return unavailable(sla, new("ACKNOWLEDGEMENT_REVISION_MISMATCH", "/acknowledgements/revision"));
        if (acknowledgement.TimingPolicyRevision != request.TimingPolicyRevision)
            return unavailable(sla, new("POLICY_REVISION_MISMATCH", "/acknowledgements/timingPolicyRevision"));
        if (acknowledgement.EscalationPolicyRevision != request.EscalationPolicyRevision)
            return unavailable(sla, new("ESCALATION_REVISION_MISMATCH", "/acknowledgements/escalationPolicyRevision"));
        var acknowledged = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        for (var index = 0; index < acknowledgement.Entries.Length; index++)
        {
            var entry = acknowledgement.Entries[index];
            var pointer = $"/acknowledgements/entries/{index}";
            // An entry is rejected if its level is not in the policy or it claims a time after the
            // window was observed.
            if (entry is null || !OpaqueQueryToken.IsValid(entry.LevelKey) || !levels.ContainsKey(entry.LevelKey)
                || entry.AcknowledgedAt > acknowledgement.Window.ObservedAt)
                return unavailable(sla, new("INVALID_ESCALATION_ACKNOWLEDGEMENT", pointer));
            if (!acknowledged.TryAdd(entry.LevelKey, entry.AcknowledgedAt))
                return unavailable(sla, new("AMBIGUOUS_ESCALATION_ACKNOWLEDGEMENT", pointer));
        }

        var items = new List<CrmEscalationWorkItem>();
        // Levels are walked in LevelKey order; an early return here discards items already built
        // for this case, because nothing is added to the shared worklist until the loop ends.
        foreach (var level in levels.Values.OrderBy(static level => level.LevelKey, StringComparer.Ordinal))
        {
            // Non-null is guaranteed by the level validation in Evaluate.
            var delay = level.DelayAfterSla!.Value;
            var hasAcknowledgement = acknowledged.TryGetValue(level.LevelKey, out var acknowledgedAt);
            // A level is not yet due while the SLA is pending or the overdue time is below its
            // delay; for example, 30 minutes overdue against a one-hour delay skips the level, and
            // an acknowledgement for that level makes the case unavailable.
            if (sla.State == CrmSlaDeadlineState.Pending || sla.OverdueBy < delay)
            {
                if (hasAcknowledgement)
                    return unavailable(sla, new("ACKNOWLEDGEMENT_BEFORE_TRIGGER", "/acknowledgements/entries"));
                continue;
            }

            // Trigger time is the due time plus the level delay on the SLA's basis, resolved
            // through the policy calendar; a calendar issue found earlier is reported from here.
            var deadlineIssue = CrmTimingPreview.CalculateDeadline(sla.DueAt, new(sla.Basis, delay),
                "/escalationPolicy/levels", policy.Calendar, calendarIssue, out var triggerAt);
            if (deadlineIssue is not null)
                return unavailable(sla, deadlineIssue);
            // An acknowledgement dated before its level triggered is inconsistent and voids the
            // case.
            if (hasAcknowledgement && acknowledgedAt < triggerAt)
                return unavailable(sla, new("ACKNOWLEDGEMENT_BEFORE_TRIGGER", "/acknowledgements/entries"));
            items.Add(new CrmEscalationWorkItem(
                item.Input,
                level.LevelKey,
                triggerAt,
                delay == TimeSpan.Zero ? CrmEscalationReason.SlaDeadlineReached : CrmEscalationReason.SlaOverdueThresholdReached,
                delay,
                level.Destination,
                hasAcknowledgement ? CrmEscalationAcknowledgementState.Acknowledged : CrmEscalationAcknowledgementState.Outstanding,
                hasAcknowledgement ? acknowledgedAt : null));
        }
        // Appended only once every level has passed, so a case contributes all its due items or
        // none.
        worklist.AddRange(items);
        // NotDue means the SLA was evaluated but no level has reached its trigger.
        return new CrmEscalationCaseDecision(item.Input, item.AcknowledgementRevision,
            items.Count == 0 ? CrmEscalationCaseDisposition.NotDue : CrmEscalationCaseDisposition.DueLevels, sla, null);
    }
}
