/*
 * Immutable records that carry class and field declarations into PublishedModelDraft edits and
 * carry draft or publication outcomes back, with an issue code on refusal and, where computed,
 * compatibility evidence.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ModelDraftClassDeclaration(
    int ClassId,
    string Name,
    string? LocalizedLabel = null);

/// <summary>
/// ReferenceTargetClassId must be set exactly when Type is Reference and never to 0, or AddField
/// refuses the declaration.
/// </summary>
public sealed record ModelDraftFieldDeclaration(
    int AttributeId,
    string Name,
    LegacyFieldType Type,
    bool Nullable,
    int? ReferenceTargetClassId = null);

public sealed record ModelDraftResult(PublishedModelDraft? Draft, ModelDraftIssue? Issue = null)
{
    public PublishedModelCompatibility? Compatibility { get; init; }
}

public sealed record ModelDraftPublishResult(
    SavedFilterPublication? Publication,
    ModelDraftIssue? Issue = null)
{
    public SavedFilterPublication? PreviousPublication { get; init; }

    public PublishedModelCompatibility? Compatibility { get; init; }
}
