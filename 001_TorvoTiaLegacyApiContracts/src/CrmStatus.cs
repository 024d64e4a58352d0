/*
 * Immutable positional records for CRM status data: a pinned record snapshot, keyed status
 * definitions, transitions between keys, a revisioned declaration grouping them, a review request
 * with expected and proposed values, and routing evidence for queue previews.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CrmStatusSnapshot(
    CrmStatusRecordPin Pin,
    LegacyRecord Record,
    string? TimingCaseKey = null);

public sealed record CrmStatusDefinition(
    string Key,
    LegacyValue Value,
    CrmCaseTimingState? TimingState = null);

public sealed record CrmStatusTransition(string FromKey, string ToKey);

/// <summary>
/// Record equality compares the ImmutableArray members by their underlying array reference, so two
/// declarations with equal contents but separately built arrays are unequal.
/// </summary>
public sealed record CrmStatusDeclaration(
    CrmStatusScope Scope,
    string Revision,
    int StatusAttributeId,
    ImmutableArray<CrmStatusDefinition> Statuses,
    ImmutableArray<CrmStatusTransition> Transitions,
    string? TimingScopeKey = null);

public sealed record CrmStatusReviewRequest(
    CrmStatusRecordPin Record,
    string DeclarationRevision,
    LegacyValue? ExpectedStatus,
    LegacyValue? ProposedStatus);

public sealed record CrmStatusQueueEvidence(
    CrmStatusRecordPin Record,
    CrmQueuePreviewRequest Request,
    CrmRoutingCaseSnapshot Cases,
    CrmServiceQueueSnapshot Queues,
    CrmQueueRoutingPolicy Policy);
