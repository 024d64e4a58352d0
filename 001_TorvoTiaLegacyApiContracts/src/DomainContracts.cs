/*
 * Checks a record timeline request against a published model and merges activity and communication
 * events into one ordered view. If a check fails, it returns the first failure as a diagnostic
 * with a slash-separated path. Read runs its checks in a fixed order: scope, then publication
 * match, then class presence, then each event source. AddEvents folds both streams into one
 * dictionary keyed by event source, so an event reported by both streams becomes a single entry
 * with combined origin flags. The queue records after it carry preview request data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Structured diagnostic returned when a record timeline cannot be read.</summary>
public sealed record CrmTimelineDiagnostic(CrmTimelineIssue Issue, string Pointer, CrmTimelineSource? Source = null);

/// <summary>Either an ordered timeline view or the diagnostic that prevented it.</summary>
public sealed record CrmTimelineReadResult(CrmTimelineView? View, CrmTimelineDiagnostic? Diagnostic);

/// <summary>Read-only validator/merger for already published activity and communication contracts.</summary>
public static class CrmRecordTimeline
{
    public static CrmTimelineReadResult Read(
        SavedFilterPublication? publication,
        CrmTimelineScope? scope,
        CrmRecordActivitySnapshot? activity,
        CrmCommunicationHistory? communications)
    {
        // A zero class or record id, or any of the three tokens failing OpaqueQueryToken, rejects
        // the request before the publication is touched.
        if (scope is null || scope.ClassId == 0 || scope.RecordId == 0
            || !OpaqueQueryToken.IsValid(scope.ModelContext)
            || !OpaqueQueryToken.IsValid(scope.ModelRevision)
            || !OpaqueQueryToken.IsValid(scope.SnapshotRevision))
        {
            return Reject(CrmTimelineIssue.InvalidRequest, "/scope");
        }

        var model = publication?.Model;
        // Context and revision are compared ordinally, so values that differ only in letter case
        // count as a mismatch.
        if (publication is null || model is null
            || !string.Equals(publication.ModelContext, scope.ModelContext, StringComparison.Ordinal)
            || !string.Equals(model.ModelRevision, scope.ModelRevision, StringComparison.Ordinal))
        {
            return Reject(CrmTimelineIssue.PublicationMismatch, "/publication");
        }

        // The issue list is created fresh and never read afterwards. Only a null index counts as
        // an invalid publication.
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(model, PublishedModelEvidenceSource.CurrentModel,
            new List<PublishedModelCompatibilityIssue>());
        if (index is null) return Reject(CrmTimelineIssue.InvalidPublication, "/publication/model");
        if (!index.Classes.ContainsKey(scope.ClassId)) return Reject(CrmTimelineIssue.ClassNotPublished, "/scope/classId");

        if (activity is null || activity.Events.IsDefault) return Reject(CrmTimelineIssue.MissingActivity, "/activity");
        if (activity.Scope != scope) return Reject(CrmTimelineIssue.ScopeMismatch, "/activity/scope");
        // Only activity must be complete. Communications are checked just for presence and scope.
        if (!activity.IsComplete) return Reject(CrmTimelineIssue.IncompleteActivity, "/activity/isComplete");
        if (communications is null || communications.Events.IsDefault) return Reject(CrmTimelineIssue.MissingCommunicationHistory, "/communications");
        if (communications.Scope != scope) return Reject(CrmTimelineIssue.ScopeMismatch, "/communications/scope");

        var entries = new Dictionary<CrmTimelineSource, CrmTimelineEntry>();
        // The ?? means communications are scanned only when activity produced no diagnostic. Both
        // passes fill the same dictionary, so duplicates across streams merge.
        var diagnostic = AddEvents(activity.Events, CrmTimelineOrigin.Activity, "/activity/events", entries)
            ?? AddEvents(communications.Events, CrmTimelineOrigin.Communication, "/communications/events", entries);
        if (diagnostic is not null) return new CrmTimelineReadResult(null, diagnostic);

        // Ties on OccurredAt fall back to ordinal SourceKey and then EventId, so the order is
        // deterministic. For example, two events at the same time with keys "b" and "a" list "a"
        // first.
        var ordered = entries.Values.OrderBy(entry => entry.Event.OccurredAt)
            .ThenBy(entry => entry.Event.Source.SourceKey, StringComparer.Ordinal)
            .ThenBy(entry => entry.Event.Source.EventId, StringComparer.Ordinal);
        return new CrmTimelineReadResult(new CrmTimelineView(scope, ordered.ToArray().ToImmutableArray()), null);
    }

    private static CrmTimelineDiagnostic? AddEvents(ImmutableArray<CrmTimelineEvent> events, CrmTimelineOrigin origin, string pointer,
        Dictionary<CrmTimelineSource, CrmTimelineEntry> target)
    {
        // The first invalid or conflicting event stops the scan. Its path includes the index, for
        // example "/activity/events/3".
        for (var i = 0; i < events.Length; i++)
        {
            var item = events[i];
            var itemPointer = pointer + "/" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (item is null || !IsValidEvent(item)) return new CrmTimelineDiagnostic(CrmTimelineIssue.InvalidEvent, itemPointer);
            var source = item.Source;
            if (!target.TryGetValue(source, out var existing)) target.Add(source, new CrmTimelineEntry(item, origin));
            else if (!SameEvent(existing.Event, item)) return new CrmTimelineDiagnostic(CrmTimelineIssue.AmbiguousEventIdentity, itemPointer, source);
            else if ((existing.Origin & origin) == 0) target[source] = existing with { Origin = existing.Origin | origin };
        }
        return null;
    }

    internal static bool IsValidEvent(CrmTimelineEvent item)
    {
        var source = item.Source;
        // Callback is optional, but when present its provider key, event key and event type must
        // all be valid tokens.
        return source is not null && OpaqueQueryToken.IsValid(source.SourceKey) && OpaqueQueryToken.IsValid(source.EventId)
            && OpaqueQueryToken.IsValid(item.Kind)
            && (item.Callback is null || OpaqueQueryToken.IsValid(item.Callback.ProviderKey)
                && OpaqueQueryToken.IsValid(item.Callback.EventKey)
                && OpaqueQueryToken.IsValid(item.Callback.EventType));
    }

    /// <summary>
    /// EqualsExact also requires equal offsets, so the same instant written with different offsets
    /// counts as a different event.
    /// </summary>
    internal static bool SameEvent(CrmTimelineEvent left, CrmTimelineEvent right) =>
        left == right && left.OccurredAt.EqualsExact(right.OccurredAt);

    private static CrmTimelineReadResult Reject(CrmTimelineIssue issue, string pointer) =>
        new(null, new CrmTimelineDiagnostic(issue, pointer));
}

/// <summary>Queue scope within a published model context and revision.</summary>
public sealed record CrmQueueScope(string ModelContext, string ModelRevision, int CaseClassId);

/// <summary>
/// Carries the queue scope plus the case, queue and policy revision strings a preview is read
/// against.
/// </summary>
public sealed record CrmQueuePreviewRequest(
    CrmQueueScope Scope,
    string CaseRevision,
    string QueueRevision,
    string PolicyRevision);

public sealed record CrmRoutingCaseSnapshot(
    CrmQueueScope Scope,
    string Revision,
    System.Collections.Immutable.ImmutableArray<LegacyRecord> EligibleCasesInOrder);

/// <summary>One queue assignee with its optional number of available slots.</summary>
public sealed record CrmQueueMember(string AssigneeKey, int? AvailableSlots);
