/*
 * Immutable records pair public class and attribute identifiers with local ids; a transfer result
 * bundles the draft, these pairings and an optional issue.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ModelDraftClassMapping(int PublicClassId, int LocalClassId);

public sealed record ModelDraftFieldMapping(PublishedAttributeId PublicAttribute, int LocalAttributeId);

public sealed record ModelDraftTransferMapping(
    IReadOnlyList<ModelDraftClassMapping> Classes,
    IReadOnlyList<ModelDraftFieldMapping> Fields);

/// <summary>
/// Both ids default to null, so an issue may name neither.
/// </summary>
public sealed record ModelDraftTransferIssue(
    ModelDraftIssue Code,
    int? PublicClassId = null,
    int? PublicAttributeId = null);

public sealed record ModelDraftTransferResult(
    PublishedModelDraft Draft,
    ModelDraftTransferMapping Mapping,
    ModelDraftTransferIssue Issue = null);
