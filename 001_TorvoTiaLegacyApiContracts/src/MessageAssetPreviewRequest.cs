using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One typed attribute value composed into a sample.</summary>
public sealed record MessageSampleValue(int AttributeId, LegacyValue Value);

/// <summary>An addressless preview sample; never a delivery request.</summary>
public sealed record MessageSampleRequest(
    MessageAssetScope Scope,
    CampaignRecipientKey Recipient,
    int ClassId,
    ImmutableArray<MessageSampleValue> Values);

/// <summary>Draft plus browser-selected audience and recipient evidence captured at one instant.</summary>
public sealed record MessageAssetPreviewRequest(
    MessageAssetScope Scope,
    DateTimeOffset EvaluatedAt,
    ImmutableArray<CampaignAudienceSelection> Selections,
    MessageEligibilitySnapshot Eligibility)
{
    /// <summary>
    /// The sample is optional and left out of the JSON when null. As an init property outside the
    /// positional parameters, it still counts in record equality but is not deconstructed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MessageSampleRequest? Sample { get; init; }
}
