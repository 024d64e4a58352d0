using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Records selections made synchronously before preparation is accepted.</summary>
public sealed record CampaignPreparationStart(
    Guid PreparationId, string OperationKey, DateTimeOffset At,
    ImmutableArray<CampaignAudienceSelection> Selections,
    ImmutableArray<CampaignAudienceExclusion> Exclusions,
    CampaignPreparationEvidence Evidence);

/// <summary>Point-in-time audience evidence acknowledged by a reviewer.</summary>
public sealed record CampaignPreparationEvidence(
    long Revision, DateTimeOffset ObservedAt, DateTimeOffset ValidThrough,
    CampaignEligibilitySnapshot Snapshot);

/// <summary>Advances a pinned campaign publication's durable preparation lifecycle.</summary>
public sealed record CampaignPreparationCommand(
    Guid PreparationId,
    CampaignPublicationPin Publication,
    long ExpectedRevision,
    string OperationKey,
    DateTimeOffset At,
    CampaignPreparationAction Action,
    DateTimeOffset? PlannedFor = null,
    CampaignPreparationEvidence? Evidence = null);

/// <summary>Review projection stamped with its durable workflow revision.</summary>
public sealed record CampaignPreparationReview(
    long Revision,
    long EvidenceRevision,
    DateTimeOffset ObservedAt,
    DateTimeOffset ValidThrough,
    CampaignAudiencePreviewReport Report,
    int? EligibleCountChange);
