/*
 * Checks a timing-preview request against a policy and case and reminder evidence, then works out
 * an SLA deadline outcome and a due time for each reminder. Evaluate runs its checks in a fixed
 * order and returns at the first failure, with a diagnostic code and a slash-separated pointer to
 * the bad input. Once the case passes, the SLA and reminder previews each carry their own
 * diagnostic, so one can fail while the other succeeds. The calendar is validated once, and that
 * result goes to both previews; CalculateDeadline reports it only for working-calendar rules.
 * Deadlines and durations are computed either as plain elapsed time or by walking the calendar's
 * ordered intervals.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static class CrmTimingPreview
{
    /// <summary>
    /// Returns either a report or a diagnostic, never both. A null or invalid reminders snapshot
    /// does not fail here; it is reported only inside the reminders preview.
    /// </summary>
    public static CrmTimingPreviewResult Evaluate(
        CrmTimingPreviewRequest request,
        CrmTimingPolicy policy,
        CrmCaseTimingSnapshot caseSnapshot,
        CrmReminderTimingSnapshot reminders)
    {
        // The null-conditional chain lets a null request or input fall into INVALID_TIMING_REQUEST
        // instead of throwing, and binds scope for the checks below.
        if (request?.Input?.Scope is not { } scope
            || !OpaqueQueryToken.IsValid(scope.ModelContext)
            || !OpaqueQueryToken.IsValid(scope.ModelRevision)
            || !OpaqueQueryToken.IsValid(scope.ScopeKey)
            || !OpaqueQueryToken.IsValid(request.Input.CaseKey)
            || !OpaqueQueryToken.IsValid(request.Input.InputRevision)
            || !OpaqueQueryToken.IsValid(request.PolicyRevision))
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("INVALID_TIMING_REQUEST", "/request"));
        if (policy is null)
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("MISSING_POLICY", "/policy"));
        if (policy.Scope != scope)
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("SCOPE_MISMATCH", "/policy/scope"));
        if (policy.Revision != request.PolicyRevision)
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("POLICY_REVISION_MISMATCH", "/policy/revision"));
        if (caseSnapshot is null)
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("MISSING_CASE_EVIDENCE", "/case"));
        // Pins the case evidence to the request's scope, case key and input revision, and requires
        // EvaluatedAt to fall inside the evidence window.
        var caseIssue = CheckEvidence(request, caseSnapshot.Input, caseSnapshot.Window, "/case");
        if (caseIssue is not null)
            return new CrmTimingPreviewResult(null, caseIssue);

        if (caseSnapshot.OpenedAt is not { } openedAt
            || caseSnapshot.StatusChangedAt is not { } changedAt
            || !OpaqueQueryToken.IsValid(caseSnapshot.StatusKey))
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("MISSING_CASE_TIMING", "/case"));
        // The status change must lie between opening and observation: opened 09:00 and observed
        // 12:00 with a change at 13:00 gives INVALID_CASE_TIMING.
        if (changedAt < openedAt || changedAt > caseSnapshot.Window.ObservedAt)
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("INVALID_CASE_TIMING", "/case"));

        // The IsDefault guard is needed because enumerating a default ImmutableArray throws.
        // Take(2) is enough to tell none, one and several matches apart.
        var matches = policy.Statuses.IsDefault
            ? Array.Empty<CrmStatusTimingPolicy>()
            : policy.Statuses.Where(status => status?.StatusKey == caseSnapshot.StatusKey).Take(2).ToArray();
        if (matches.Length == 0)
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("MISSING_STATUS_POLICY", "/policy/statuses"));
        if (matches.Length > 1)
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("AMBIGUOUS_STATUS_POLICY", "/policy/statuses"));
        var state = matches[0].State;
        // Rejects integer values cast to the enum that are not declared members.
        if (!Enum.IsDefined(state))
            return new CrmTimingPreviewResult(null, new CrmTimingDiagnostic("UNSUPPORTED_STATUS_POLICY", "/policy/statuses"));

        // A calendar problem is not fatal here; it surfaces only when a rule with the
        // WorkingCalendar basis needs the calendar.
        var calendarIssue = CheckCalendar(policy.Calendar);
        var sla = PreviewSla(request, policy, caseSnapshot, state, openedAt, changedAt, calendarIssue);
        var remindersPreview = PreviewReminders(request, policy, reminders, state, openedAt, calendarIssue);
        return new CrmTimingPreviewResult(
            new CrmTimingReport(request, caseSnapshot, state, sla, remindersPreview),
            null);
    }

    static CrmSlaTimingPreview PreviewSla(
        CrmTimingPreviewRequest request,
        CrmTimingPolicy policy,
        CrmCaseTimingSnapshot snapshot,
        CrmCaseTimingState state,
        DateTimeOffset openedAt,
        DateTimeOffset changedAt,
        CrmTimingDiagnostic calendarIssue)
    {
        // A cancelled case gets no SLA figures at all.
        if (state == CrmCaseTimingState.Cancelled)
            return new CrmSlaTimingPreview(null, new CrmTimingDiagnostic("CASE_CANCELLED", "/case/statusKey"));
        if (snapshot.SlaStartedAt is not { } start)
            return new CrmSlaTimingPreview(null, new CrmTimingDiagnostic("MISSING_SLA_START", "/case/slaStartedAt"));
        // A closed case's clock stops at its status change; otherwise the SLA is measured up to
        // the evaluation instant.
        var endAt = state == CrmCaseTimingState.Closed ? changedAt : request.EvaluatedAt;
        // The start must be no earlier than opening, no later than observation, and no later than
        // the end instant.
        if (start < openedAt || start > snapshot.Window.ObservedAt || start > endAt)
            return new CrmSlaTimingPreview(null, new CrmTimingDiagnostic("INVALID_SLA_START", "/case/slaStartedAt"));

        var deadlineIssue = CalculateDeadline(start, policy.Sla, "/policy/sla", policy.Calendar, calendarIssue, out var deadline);
        if (deadlineIssue is not null)
            return new CrmSlaTimingPreview(null, deadlineIssue);
        var basis = policy.Sla.Basis;
        // CalculateDeadline already checked that the calendar covers the start; the end instant
        // must be covered too before Measure counts working time against it.
        if (basis == CrmTimingBasis.WorkingCalendar && !Covers(policy.Calendar, endAt))
            return new CrmSlaTimingPreview(null, new CrmTimingDiagnostic("CALENDAR_COVERAGE_INSUFFICIENT", "/policy/calendar"));
        // For example, with a deadline of 17:00 and an end of 16:30, the outcome is Pending with
        // 30 minutes remaining (elapsed basis) and zero overdue.
        var outcome = endAt < deadline ? CrmSlaDeadlineState.Pending
            : endAt == deadline ? CrmSlaDeadlineState.Due
                : CrmSlaDeadlineState.Overdue;
        // Remaining and overdue never both hold a value; at Due both are zero.
        var remaining = endAt < deadline ? Measure(endAt, deadline, basis, policy.Calendar) : TimeSpan.Zero;
        var overdue = endAt > deadline ? Measure(deadline, endAt, basis, policy.Calendar) : TimeSpan.Zero;
        return new CrmSlaTimingPreview(
            new CrmSlaTiming(start, endAt, deadline, basis, outcome, remaining, overdue),
            null);
    }

    static CrmReminderTimingPreview PreviewReminders(
        CrmTimingPreviewRequest request,
        CrmTimingPolicy policy,
        CrmReminderTimingSnapshot snapshot,
        CrmCaseTimingState state,
        DateTimeOffset openedAt,
        CrmTimingDiagnostic calendarIssue)
    {
        // Any state other than Running stops reminders; every non-Running state except Closed is
        // reported as CASE_CANCELLED.
        if (state != CrmCaseTimingState.Running)
            return new CrmReminderTimingPreview(
                ImmutableArray<CrmReminderTimingDecision>.Empty,
                new CrmTimingDiagnostic(state == CrmCaseTimingState.Closed ? "CASE_CLOSED" : "CASE_CANCELLED", "/case/statusKey"),
                null);
        // A null snapshot or a default Entries array counts as missing. An empty but present array
        // passes the evidence check below and yields no decisions.
        if (snapshot?.Entries is not { IsDefault: false } entries)
            return new CrmReminderTimingPreview(ImmutableArray<CrmReminderTimingDecision>.Empty, new CrmTimingDiagnostic("MISSING_REMINDER_EVIDENCE", "/reminders"), null);
        var evidenceIssue = CheckEvidence(request, snapshot.Input, snapshot.Window, "/reminders");
        if (evidenceIssue is not null)
            return new CrmReminderTimingPreview(ImmutableArray<CrmReminderTimingDecision>.Empty, evidenceIssue, null);
        if (entries.IsEmpty)
            return new CrmReminderTimingPreview(ImmutableArray<CrmReminderTimingDecision>.Empty, null, snapshot.Window);

        // This first pass validates every entry before any decision is made, so one malformed or
        // duplicate key (compared ordinally) fails the whole preview.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var requiresAnchor = false;
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            var pointer = $"/reminders/entries/{i}";
            if (entry is null || !OpaqueQueryToken.IsValid(entry.Key) || !OpaqueQueryToken.IsValid(entry.Kind) || !Enum.IsDefined(entry.State))
                return new CrmReminderTimingPreview(ImmutableArray<CrmReminderTimingDecision>.Empty, new CrmTimingDiagnostic("INVALID_REMINDER_EVIDENCE", pointer), null);
            if (!keys.Add(entry.Key))
                return new CrmReminderTimingPreview(ImmutableArray<CrmReminderTimingDecision>.Empty, new CrmTimingDiagnostic("AMBIGUOUS_REMINDER_EVIDENCE", pointer), null);
            if (entry.State == CrmReminderState.Pending)
                requiresAnchor = true;
        }
        // The default anchor is never used, because only Pending entries reach CalculateDeadline
        // and any Pending entry forces a present anchor.
        var anchor = request.ReassignedAt ?? default;
        if (requiresAnchor)
        {
            if (request.ReassignedAt is not { } presentAnchor)
                return new CrmReminderTimingPreview(ImmutableArray<CrmReminderTimingDecision>.Empty, new CrmTimingDiagnostic("MISSING_REASSIGNMENT_TIME", "/request/reassignedAt"), null);
            anchor = presentAnchor;
            // The reassignment time must lie between case opening and the evaluation instant.
            if (anchor < openedAt || anchor > request.EvaluatedAt)
                return new CrmReminderTimingPreview(ImmutableArray<CrmReminderTimingDecision>.Empty, new CrmTimingDiagnostic("INVALID_REASSIGNMENT_TIME", "/request/reassignedAt"), null);
        }
        // Null rules are dropped, and rules are grouped by kind with ordinal comparison. A kind
        // with no rules yields an empty group.
        var rulesByKind = (policy.Reminders.IsDefault ? ImmutableArray<CrmReminderTimingRule>.Empty : policy.Reminders)
            .Where(rule => rule is not null)
            .ToLookup(rule => rule.Kind, StringComparer.Ordinal);
        var decisions = ImmutableArray.CreateBuilder<CrmReminderTimingDecision>(entries.Length);
        foreach (var entry in entries)
        {
            // Entries that are not Pending keep a decision slot with no due time and no
            // diagnostic.
            if (entry.State != CrmReminderState.Pending)
            {
                decisions.Add(new CrmReminderTimingDecision(entry, null, null, null));
                continue;
            }
            // Ambiguity is decided per entry, so other reminders still get decisions.
            var rules = rulesByKind[entry.Kind].Take(2).ToArray();
            if (rules.Length > 1)
            {
                decisions.Add(new CrmReminderTimingDecision(entry, null, null, new CrmTimingDiagnostic("AMBIGUOUS_REMINDER_POLICY", "/policy/reminders")));
                continue;
            }
            // A missing rule leaves this null, and CalculateDeadline then returns MISSING_POLICY
            // for this entry. rule.Basis below is read only when there is no issue, which implies
            // rule is non-null.
            var rule = rules.SingleOrDefault()?.DelayAfterReassignment;
            var issue = CalculateDeadline(anchor, rule, "/policy/reminders", policy.Calendar, calendarIssue, out var due);
            decisions.Add(issue is null
                ? new CrmReminderTimingDecision(entry, due, rule.Basis, null)
                : new CrmReminderTimingDecision(entry, null, null, issue));
        }
        // MoveToImmutable needs the count to equal the capacity; each entry adds exactly one
        // decision, so the count equals entries.Length.
        return new CrmReminderTimingPreview(decisions.MoveToImmutable(), null, snapshot.Window);
    }

    internal static CrmTimingDiagnostic CheckEvidence(CrmTimingPreviewRequest request, CrmTimingInputPin input, CrmTimingEvidenceWindow window, string pointer)
    {
        // A null input produces nulls on the left side, which differ from the request's validated
        // values, so it reports SCOPE_MISMATCH.
        if (input?.Scope != request.Input.Scope || input?.CaseKey != request.Input.CaseKey)
            return new CrmTimingDiagnostic("SCOPE_MISMATCH", pointer + "/input");
        if (input?.InputRevision != request.Input.InputRevision)
            return new CrmTimingDiagnostic("INPUT_REVISION_MISMATCH", pointer + "/input/inputRevision");
        // The window is half-open: with ObservedAt 10:00 and ValidUntil 12:00, evaluating at 10:00
        // passes, while 12:00 is stale and 09:59 is not yet effective.
        if (window is null || window.ValidUntil <= window.ObservedAt)
            return new CrmTimingDiagnostic("INVALID_EVIDENCE_WINDOW", pointer + "/window");
        if (request.EvaluatedAt < window.ObservedAt)
            return new CrmTimingDiagnostic("EVIDENCE_NOT_YET_EFFECTIVE", pointer + "/window/observedAt");
        if (request.EvaluatedAt >= window.ValidUntil)
            return new CrmTimingDiagnostic("STALE_EVIDENCE", pointer + "/window/validUntil");
        return null;
    }

    /// <summary>
    /// Intervals must be non-empty, lie within the covered range, and be in order without overlap;
    /// an interval may start exactly where the previous one ended.
    /// </summary>
    internal static CrmTimingDiagnostic CheckCalendar(CrmWorkingCalendar calendar)
    {
        if (calendar is null || calendar.Intervals.IsDefault)
            return new CrmTimingDiagnostic("MISSING_CALENDAR", "/policy/calendar");
        if (calendar.CoveredThrough <= calendar.CoveredFrom)
            return new CrmTimingDiagnostic("INVALID_CALENDAR", "/policy/calendar");
        var cursor = calendar.CoveredFrom;
        foreach (var interval in calendar.Intervals)
        {
            if (interval is null || interval.Start < cursor || interval.End <= interval.Start || interval.End > calendar.CoveredThrough)
                return new CrmTimingDiagnostic("INVALID_CALENDAR", "/policy/calendar/intervals");
            cursor = interval.End;
        }
        return null;
    }

    /// <summary>
    /// Both ends of the covered range count as inside.
    /// </summary>
    static bool Covers(CrmWorkingCalendar calendar, DateTimeOffset instant)
        => calendar.CoveredFrom <= instant && instant <= calendar.CoveredThrough;

    internal static CrmTimingDiagnostic CalculateDeadline(
        DateTimeOffset start,
        CrmDurationRule rule,
        string pointer,
        CrmWorkingCalendar calendar,
        CrmTimingDiagnostic calendarIssue,
        out DateTimeOffset due)
    {
        // due is set before any check, so on failure it holds the start converted to UTC.
        due = start.ToUniversalTime();
        if (rule is null)
            return new CrmTimingDiagnostic("MISSING_POLICY", pointer);
        if (!Enum.IsDefined(rule.Basis))
            return new CrmTimingDiagnostic("UNSUPPORTED_POLICY", pointer);
        if (rule.Duration is not { } remaining)
            return new CrmTimingDiagnostic("MISSING_POLICY", pointer);
        if (remaining < TimeSpan.Zero)
            return new CrmTimingDiagnostic("INVALID_DURATION", pointer);
        if (rule.Basis == CrmTimingBasis.Elapsed)
        {
            // Guards the addition, which would otherwise throw ArgumentOutOfRangeException past
            // DateTimeOffset.MaxValue.
            if (remaining > DateTimeOffset.MaxValue - due)
                return new CrmTimingDiagnostic("DEADLINE_OUT_OF_RANGE", pointer);
            due = due + remaining;
            return null;
        }
        if (calendarIssue is not null)
            return calendarIssue;
        if (!Covers(calendar, start))
            return new CrmTimingDiagnostic("CALENDAR_COVERAGE_INSUFFICIENT", "/policy/calendar");
        // A zero duration makes the start itself the due time, even if the start falls between
        // intervals.
        if (remaining == TimeSpan.Zero)
            return null;
        // Consumes working time interval by interval. For example, with a start of Monday 16:00,
        // intervals of 09:00–17:00 each day and 3h required, Monday gives 1h, leaving 2h, so the
        // due time is Tuesday 11:00.
        foreach (var interval in calendar.Intervals)
        {
            if (interval.End <= start)
                continue;
            var effectiveStart = interval.Start > start ? interval.Start : start;
            var available = interval.End - effectiveStart;
            // Using <= lets a deadline land exactly on an interval's end.
            if (remaining <= available)
            {
                due = effectiveStart.ToUniversalTime() + remaining;
                return null;
            }
            remaining -= available;
        }
        // The intervals ran out before the whole duration was consumed.
        return new CrmTimingDiagnostic("CALENDAR_COVERAGE_INSUFFICIENT", "/policy/calendar");
    }

    /// <summary>
    /// Elapsed basis returns the plain difference. Otherwise it sums each interval's overlap with
    /// [start, end), relying on the interval order that CheckCalendar enforces so it can stop at
    /// the first interval starting at or after end. For example, measuring 16:00 Monday to 10:00
    /// Tuesday with 09:00–17:00 intervals gives 1h + 1h = 2h.
    /// </summary>
    static TimeSpan Measure(DateTimeOffset start, DateTimeOffset end, CrmTimingBasis basis, CrmWorkingCalendar calendar)
    {
        if (basis == CrmTimingBasis.Elapsed)
            return end - start;
        var measured = TimeSpan.Zero;
        foreach (var interval in calendar.Intervals)
        {
            if (interval.End <= start)
                continue;
            if (interval.Start >= end)
                break;
            var effectiveStart = interval.Start > start ? interval.Start : start;
            var effectiveEnd = interval.End < end ? interval.End : end;
            measured += effectiveEnd - effectiveStart;
        }
        return measured;
    }
}
