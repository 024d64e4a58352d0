using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Current exact destination evidence for the selection being previewed.</summary>
public sealed record MessageRecipientEligibility(
    CampaignRecipientKey Recipient,
    string EvidenceKey,
    MessageConsent? Consent,
    bool? DestinationValid)
{
    /// <summary>
    /// Omitted from the JSON when null, so an entry with no destination group is written without
    /// this member. Reading JSON that lacks it leaves the key null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? DestinationGroupKey { get; init; }
}

/// <summary>Normalized, lease-scoped recipient state returned by the legacy application owner.</summary>
public sealed record MessageEligibilitySnapshot(
    MessageAssetScope Scope,
    DateTimeOffset ObservedAt,
    DateTimeOffset ValidThrough,
    ImmutableArray<MessageRecipientEligibility> Entries,
    ImmutableArray<CampaignAudienceExclusion> Exclusions);
