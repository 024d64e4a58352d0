namespace TorvoTia.LegacyApi.Contracts;

/// <param name="ThreadId">Exact opaque thread identifier. No case or whitespace match is produced.</param>
public sealed record CrmConversationThreadReference(
    CrmTimelineScope Scope,
    string ChannelKey,
    string ThreadId);
