/*
 * Immutable records for a CRM record's timeline: a scope naming the record and its revisions,
 * events keyed by source, activity snapshots, and communication histories. A view holds entries,
 * each pairing an event with its origin.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmTimelineScope(
    string ModelContext,
    string ModelRevision,
    int ClassId,
    int RecordId,
    string SnapshotRevision);

public sealed record CrmTimelineSource(
    string SourceKey,
    string EventId);

/// <summary>
/// Detail and Callback default to null, so callers may leave them out.
/// </summary>
public sealed record CrmTimelineEvent(
    CrmTimelineSource Source,
    DateTimeOffset OccurredAt,
    string Kind,
    string? Detail = null,
    CommunicationCallbackIdentity? Callback = null);

public sealed record CrmRecordActivitySnapshot(
    CrmTimelineScope Scope,
    bool IsComplete,
    ImmutableArray<CrmTimelineEvent> Events);

public sealed record CrmCommunicationHistory(
    CrmTimelineScope Scope,
    ImmutableArray<CrmTimelineEvent> Events);

public sealed record CrmTimelineEntry(
    CrmTimelineEvent Event,
    CrmTimelineOrigin Origin);

public sealed record CrmTimelineView(
    CrmTimelineScope Scope,
    ImmutableArray<CrmTimelineEntry> Entries);
