using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One append-only selection event. SelectionKey must have a promoted typed resolver surface.</summary>
public sealed record CampaignAudienceSelection(string SelectionKey, ImmutableArray<CampaignRecipientKey> Candidates);
/// <summary>Explicit deterministic exclusion: wins unless ReasonKey declares a manual-include override.</summary>
public sealed record CampaignAudienceExclusion(CampaignRecipientKey Recipient, string ReasonKey);
/// <summary>Send-gating evidence for one recipient. ConsentConfirmed/DestinationValid null means missing evidence.</summary>
public sealed record CampaignEligibility(CampaignRecipientKey Recipient, string EvidenceKey, bool? ConsentConfirmed, bool? DestinationValid)
{
    /// <summary>First capture only: selected Persona/profile audience and Sent-history destination membership are mutable.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? DestinationGroupKey { get; init; }
}
/// <summary>
/// Carries its own Publication pin, separate from the request's, and nothing here checks that the
/// two match. Null ConsentConfirmed or DestinationValid in an entry means missing evidence, not
/// false. Record equality compares Entries by the identity of the underlying array, not by its
/// contents.
/// </summary>
public sealed record CampaignEligibilitySnapshot(CampaignPublicationPin Publication, ImmutableArray<CampaignEligibility> Entries);
/// <summary>Preview input; consumers must bind Eligibility to Publication.ContentCapturedAt and passed destination logic.</summary>
public sealed record CampaignAudiencePreviewRequest(
    CampaignPublicationPin Publication,
    ImmutableArray<CampaignAudienceSelection> Selections,
    ImmutableArray<CampaignAudienceExclusion> Exclusions,
    CampaignEligibilitySnapshot Eligibility);
/// <summary>Capped, privacy-safe selector rollup; SelectionKey is only the promoted typed surface.</summary>
public sealed record CampaignAudienceSelectionCount(string SelectionKey, long Occurrences);
