/*
 * Immutable records describe a versioned event subscription, a request to replay it from a start
 * position, pages of committed events, and a report pairing the filter revision with a per-event
 * selected flag.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record EventSubscriptionRevision(
    ChangeFeedScope Scope,
    string SubscriptionId,
    string Revision);

/// <summary>
/// Pairs a subscription revision with the saved filter revision it was published with.
/// </summary>
public sealed record PublishedEventSubscription(
    EventSubscriptionRevision Revision,
    SavedFilterRevision FilterRevision);

public sealed record EventReplayRequest(
    EventSubscriptionRevision Subscription,
    string StartPosition);

public sealed record CommittedEventObservation(
    ChangeFeedScope Scope,
    ChangeFeedObservation Event,
    string Revision,
    int AggregateId,
    string FromPosition,
    ImmutableDictionary<string, LegacyValue> Values);

/// <summary>
/// Positions are plain strings, and IsComplete is a separate flag from ThroughPosition.
/// </summary>
public sealed record CommittedEventReplayPage(
    ChangeFeedScope Scope,
    string FromPosition,
    string ThroughPosition,
    bool IsComplete,
    ImmutableArray<CommittedEventObservation> Events);

public sealed record EventReplayDecision(
    ChangeFeedObservation Event,
    string Revision,
    int AggregateId,
    bool Selected);

/// <summary>
/// Keeps the request and the filter revision next to the decisions.
/// </summary>
public sealed record EventReplayReport(
    EventReplayRequest Request,
    SavedFilterRevision FilterRevision,
    string LastSafePosition,
    ImmutableArray<EventReplayDecision> Decisions);
