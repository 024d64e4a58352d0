/*
 * Immutable records that carry a catalog's inputs and outputs: an update listing channels,
 * templates and preparation assets as arrays, a revision-numbered snapshot keying them in
 * dictionaries, and results pairing a catalog, snapshot or selection with a diagnostic.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record MessageAssetCatalogUpdate(CampaignPublicationPin Publication, ImmutableArray<MessageChannelDeclaration> Channels, ImmutableArray<MessageCatalogTemplate> Templates, ImmutableArray<MessagePreparationAssetDeclaration> PreparationAssets);
/// <summary>
/// Unlike the update's arrays, these are keyed, so each version or asset id maps to exactly one
/// declaration.
/// </summary>
public sealed record MessageAssetCatalogSnapshot(int Revision, CampaignAudiencePublication Audience, ImmutableDictionary<MessageAssetVersion, MessageChannelDeclaration> Channels, ImmutableDictionary<MessageAssetVersion, MessageCatalogTemplate> Templates, ImmutableDictionary<MessagePreparationAssetId, MessagePreparationAssetDeclaration> PreparationAssets);
public sealed record MessageAssetCatalogOpenResult(MessageAssetCatalog Catalog, CampaignAudiencePreviewDiagnostic Diagnostic);
public sealed record MessageAssetCatalogPublishResult(MessageAssetCatalogSnapshot Snapshot, bool Changed, CampaignAudiencePreviewDiagnostic Diagnostic);
public sealed record MessageAssetCatalogSelection(MessageChannelDeclaration Channel, MessageCatalogTemplate Template, ImmutableArray<MessagePreparationAssetDeclaration> PreparationAssets);
/// <summary>
/// Both members are nullable, so callers must check each one before use.
/// </summary>
public sealed record MessageAssetCatalogResolveResult(MessageAssetCatalogSelection? Selection, CampaignAudiencePreviewDiagnostic? Diagnostic);
