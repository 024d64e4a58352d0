/*
 * Reasons a candidate is left out of a campaign audience, and the rule for destination conflicts
 * with no ranking; both are serialized by member name.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<CampaignAudienceExclusionReason>))]
public enum CampaignAudienceExclusionReason
{
    ExplicitExclusion, MissingEligibilityEvidence, MissingConsentEvidence, ConsentDenied,
    MissingDestinationEvidence, InvalidDestination, DuplicateCandidate,
    MissingDestinationGroupEvidence, InvalidDestinationGroupEvidence, SharedDestinationConflict
}

/// <summary>
/// Explicit values 1 and 2 leave 0 unnamed, so an unset field doesn't silently mean either policy.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CampaignUnrankedDestinationConflict>))]
public enum CampaignUnrankedDestinationConflict { ExcludeAll = 1, PreferOrdinalRecipientKey = 2 }
