/*
 * Immutable records carry a message preview: per-recipient inclusion decisions with evidence and
 * optional consent, a report tying them to audience, template and timing, and a result pairing
 * that report with a diagnostic.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record MessageRecipientDecision(
    CampaignRecipientKey Recipient,
    bool IncludedInPreview,
    string EvidenceKey,
    MessageConsent? Consent = null,
    string? ConsentIssueCode = null);

public sealed record MessagePersonalizationSample(CampaignRecipientKey Recipient, string Text);

public sealed record MessageAssetPreviewReport(
    MessageAssetScope Scope,
    OperationCapability ChannelCapability,
    MessageTemplateDeclaration Template,
    DateTimeOffset EvaluatedAt,
    DateTimeOffset ObservedAt,
    DateTimeOffset ValidThrough,
    CampaignAudiencePreviewReport Audience,
    ImmutableArray<MessageRecipientDecision> Decisions)
{
    /// <summary>
    /// Constant false, so no preview report marks itself deliverable.
    /// </summary>
    public bool IsDeliverable => false;

    /// <summary>
    /// A null Sample is left out of serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MessagePersonalizationSample? Sample { get; init; }
}

public sealed record MessageAssetPreviewResult(
    MessageAssetPreviewReport Report,
    CampaignAudiencePreviewDiagnostic Diagnostic);
