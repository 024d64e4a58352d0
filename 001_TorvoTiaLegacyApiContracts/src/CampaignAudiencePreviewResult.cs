/*
 * Immutable records describe an audience preview: a report pairs a publication pin with counts,
 * the kept recipients and the excluded candidates, and a result carries a nullable report beside a
 * nullable diagnostic of code and pointer.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record CampaignAudienceExcludedCandidate(
    CampaignRecipientKey Recipient,
    ImmutableArray<CampaignAudienceSelectionCount> Selections,
    long DuplicateOccurrences,
    ImmutableArray<CampaignAudienceExclusionReason> Reasons,
    ImmutableArray<string> ExplicitReasonKeys,
    string EvidenceKey)
{
    /// <summary>
    /// Left out of serialized JSON while null, so candidates without a retained destination carry
    /// no such member.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CampaignRecipientKey? RetainedForDestination { get; init; }
}

public sealed record CampaignAudienceCounts(
    long CandidateOccurrences,
    int UniqueCandidates,
    int AudiencePairs,
    int ExcludedPairs,
    long DuplicateOccurrences)
{
    /// <summary>
    /// Both optional counts here are written to JSON only when set, never as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DestinationConflictExcludedPairs { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DestinationGroupEvidenceExcludedPairs { get; init; }
}

public sealed record CampaignAudiencePreviewReport(
    CampaignPublicationPin Publication,
    CampaignAudienceCounts Counts,
    ImmutableArray<CampaignRecipientKey> Audience,
    ImmutableArray<CampaignAudienceExcludedCandidate> Exclusions);

public sealed record CampaignAudiencePreviewDiagnostic(
    string Code,
    string Pointer);

/// <summary>
/// Both members are nullable, and nothing in this record requires either one to be set.
/// </summary>
public sealed record CampaignAudiencePreviewResult(
    CampaignAudiencePreviewReport? Report,
    CampaignAudiencePreviewDiagnostic? Diagnostic);
