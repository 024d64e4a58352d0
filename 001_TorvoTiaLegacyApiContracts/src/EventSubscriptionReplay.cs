/*
 * Replays committed change-feed pages for one event subscription and decides, for each new event,
 * whether it matches the subscription's saved filter. The request, subscription revision,
 * publication pin and filter revision are checked first; any failure there returns only a
 * diagnostic. The pages are then walked in order, each starting where the last accepted page
 * ended. Events are checked against earlier sightings by event ID and by position. A page's
 * decisions count only once the whole page checks out, so any later failure returns a partial
 * report up to the last accepted position.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Report is null when review stops before any page is read; Diagnostic is null only when every
/// page was accepted.
/// </summary>
public sealed record EventReplayResult(
    EventReplayReport? Report,
    CommittedChangeDiagnostic? Diagnostic);

public static class EventSubscriptionReplay
{
    public static EventReplayResult Review(
        SavedFilterPublication publication,
        EventReplayRequest request,
        PublishedEventSubscription? subscription,
        PublishedSavedFilter? filter,
        ImmutableArray<CommittedEventReplayPage> pages)
    {
        // Null-conditional access lets a null request or subscription fall through to the single
        // combined rejection below.
        var revision = request?.Subscription;
        var scope = revision?.Scope;
        if (request is null || revision is null || scope is null ||
            scope.ClassId == 0 ||
            !OpaqueQueryToken.IsValid(revision.SubscriptionId) ||
            !OpaqueQueryToken.IsValid(revision.Revision) ||
            !OpaqueQueryToken.IsValid(request.StartPosition))
            return Reject(
                "INVALID_EVENT_REPLAY_REQUEST",
                "/request");
        if (subscription is null ||
            subscription.Revision != revision)
            return Reject(
                "EVENT_SUBSCRIPTION_REVISION_MISMATCH",
                "/subscription/revision");
        var pin = ExchangeFieldProjection.PublicationPin(
            publication);
        // The scope must name exactly the publication's pin, and its class must be published
        // there; the found class supplies the fields the filter binds to.
        if (pin is null || scope.Publication != pin ||
            ChangeFeedReconciliation.FindPublishedClass(
                publication, scope) is not { } publishedClass)
            return Reject(
                "EVENT_PUBLICATION_MISMATCH",
                "/publication");
        // The filter must be the exact revision the subscription references and must be built
        // against the same model context and model revision as the pinned publication.
        if (filter is null ||
            filter.Revision is not { } filterRevision ||
            filterRevision != subscription.FilterRevision ||
            filterRevision.ModelContext != pin.ModelContext ||
            filterRevision.ModelRevision != pin.ModelRevision ||
            filter.ClassId != scope.ClassId ||
            !OpaqueQueryToken.IsValid(filterRevision.FilterId) ||
            !OpaqueQueryToken.IsValid(filterRevision.FilterRevision))
            return Reject(
                "EVENT_FILTER_REVISION_MISMATCH",
                "/filter");
        // ToImmutableDictionary throws if two published fields share a name under ordinal
        // comparison.
        var fields = publishedClass.Fields.ToImmutableDictionary(
            field => field.Name, StringComparer.Ordinal);
        var validation = SavedFilter.Capture(
            publication, scope.ClassId, filter.Condition).Validation;
        // Each refEq expression needs a reference field whose target class is also published in
        // this scope; otherwise the filter is rejected even if literal binding would succeed.
        if (validation.Expressions.Any(expression =>
                expression.Operator == "refEq" &&
                (expression.CurrentField is not
                {
                    Type: LegacyFieldType.Reference,
                    ReferenceTargetClassId: { } target
                } ||
                ChangeFeedReconciliation.FindPublishedClass(
                    publication,
                    scope with { ClassId = target }) is
                    null)) ||
            AnalyticalQueryEvaluator.BindLiteralFilter(
                validation, fields) is not { } matches)
            return Reject(
                "INVALID_EVENT_FILTER",
                "/filter/condition");
        // A default array is rejected, but an empty one is accepted and yields an empty report at
        // the start position.
        if (pages.IsDefault)
            return Reject(
                "MISSING_EVENT_REPLAY_PAGES",
                "/pages");
        var decisions = ImmutableArray.CreateBuilder<
            EventReplayDecision>();
        // lastSafe moves only after a whole page is accepted, so it is always the resume point
        // reported back.
        string lastSafe = request.StartPosition;
        var observedPositions = new HashSet<string>(
            StringComparer.Ordinal)
        {
            lastSafe
        };
        var links = new Dictionary<string, (
            string From, string EventId)>(StringComparer.Ordinal);
        var seen = new Dictionary<string,
            CommittedEventObservation>(StringComparer.Ordinal);
        // The local function reads lastSafe and decisions when it is called, so an early
        // diagnostic still carries what earlier pages accepted.
        EventReplayResult Copy(CommittedChangeDiagnostic? issue)
        {
            var report = new EventReplayReport(
                request,
                filterRevision,
                lastSafe,
                decisions.ToImmutable());
            return new EventReplayResult(report, issue);
        }
        for (var pageIndex = 0; pageIndex < pages.Length; pageIndex++)
        {
            var page = pages[pageIndex];
            var path = $"/pages/{pageIndex}";
            if (page is null || page.Scope != scope)
                return Copy(
                    new CommittedChangeDiagnostic(
                        "EVENT_REPLAY_SCOPE_MISMATCH",
                        path + "/scope"));
            // Partial pages and pages over 500 events are refused outright.
            if (!page.IsComplete || page.Events.IsDefault ||
                page.Events.Length > 500)
                return Copy(
                    new CommittedChangeDiagnostic(
                        "INCOMPLETE_OR_INVALID_EVENT_PAGE",
                        path + "/events"));
            // Pages must chain: each must begin exactly at the previous accepted position.
            if (page.FromPosition != lastSafe ||
                !CommittedChangeReader.HasValidPagePositions(
                    page.FromPosition, page.ThroughPosition))
                return Copy(
                    new CommittedChangeDiagnostic(
                        "EVENT_REPLAY_POSITION_MISMATCH", path));
            if (page.Events.IsEmpty)
            {
                // An empty page still has to move to a position not seen before; a repeated
                // position would let replay loop without progress.
                if (!observedPositions.Add(page.ThroughPosition))
                    return Copy(
                        new CommittedChangeDiagnostic(
                            "EVENT_REPLAY_POSITION_MISMATCH", path));
                lastSafe = page.ThroughPosition;
                continue;
            }
            // Buffered per page, so decisions from a page that fails part way are dropped.
            var pageDecisions = ImmutableArray.CreateBuilder<
                EventReplayDecision>();
            string cursor = page.FromPosition;
            for (var index = 0; index < page.Events.Length; index++)
            {
                var diagnosticPath = $"{path}/events/{index}";
                var incoming = page.Events[index];
                if (incoming is not
                    {
                        Event: { } feed,
                        AggregateId: not 0,
                        Scope: var incomingScope
                    } ||
                    incomingScope != scope ||
                    !OpaqueQueryToken.IsValid(incoming.Revision) ||
                    !feed.HasValidIdentity() ||
                    CommittedChangeReader.CopyValues(
                        incoming.Values, fields) is not { } incomingValues)
                    return Copy(
                        new CommittedChangeDiagnostic(
                            "INVALID_COMMITTED_EVENT", diagnosticPath));
                var previous = seen.GetValueOrDefault(feed.EventId);
                // An event ID seen before must repeat the same revision, aggregate, content key
                // and values; any difference is a conflict.
                if (previous is not null &&
                    (previous.Revision != incoming.Revision ||
                     previous.AggregateId != incoming.AggregateId ||
                     previous.Event.ContentKey != feed.ContentKey ||
                     !CommittedChangeReader.SameValues(
                         incomingValues, previous.Values)))
                    return Copy(
                        new CommittedChangeDiagnostic(
                            "EVENT_REPLAY_CONFLICT", diagnosticPath));
                var transition = (
                    From: incoming.FromPosition,
                    EventId: feed.EventId);
                // Positions map to the step that reached them. An exact repeat is skipped without
                // moving the cursor; another event or origin at that position is a mismatch.
                if (links.TryGetValue(
                        feed.Position,
                        out var existingTransition))
                {
                    if (existingTransition.From != transition.From ||
                        existingTransition.EventId != transition.EventId)
                        return Copy(
                            new CommittedChangeDiagnostic(
                                "EVENT_REPLAY_POSITION_MISMATCH",
                                diagnosticPath));
                    continue;
                }
                // The step must run from the current cursor to the event's position, sharing the
                // observed set that empty pages also add to.
                if (!CommittedChangeReader.TryAdvancePosition(
                        cursor,
                        incoming.FromPosition,
                        feed.Position,
                        observedPositions))
                    return Copy(
                        new CommittedChangeDiagnostic(
                            "EVENT_REPLAY_POSITION_MISMATCH",
                            diagnosticPath));
                links.Add(feed.Position, transition);
                cursor = feed.Position;
                // An event ID already decided at another position still advances the cursor but
                // gets no second decision.
                if (previous is not null) continue;
                // A null result means the event lacks values the filter needs, which stops the
                // replay.
                if (matches(incomingValues) is not { } matched)
                    return Copy(
                        new CommittedChangeDiagnostic(
                            "INCOMPLETE_EVENT_FILTER_VALUES",
                            diagnosticPath + "/values"));
                seen.Add(
                    feed.EventId,
                    incoming with { Values = incomingValues });
                pageDecisions.Add(new EventReplayDecision(
                    feed,
                    incoming.Revision,
                    incoming.AggregateId,
                    matched));
            }
            // The last step must land on the page's end: start p0 with events at p1 and p2
            // requires ThroughPosition p2, which becomes the next page's FromPosition.
            if (cursor != page.ThroughPosition)
                return Copy(
                    new CommittedChangeDiagnostic(
                        "EVENT_REPLAY_POSITION_MISMATCH",
                        path + "/throughPosition"));
            decisions.AddRange(pageDecisions);
            lastSafe = page.ThroughPosition;
        }
        return Copy(null);
    }

    private static EventReplayResult Reject(string code, string pointer) =>
        new(null, new CommittedChangeDiagnostic(code, pointer));
}
