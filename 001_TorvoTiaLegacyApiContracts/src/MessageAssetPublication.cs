using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One compatibility tenant's browser-safe message assets.</summary>
public sealed record MessageAssetPublication(
    CampaignAudiencePublication Audience,
    ImmutableArray<MessageChannelDeclaration> Channels,
    ImmutableArray<MessageTemplateDeclaration> Templates);
