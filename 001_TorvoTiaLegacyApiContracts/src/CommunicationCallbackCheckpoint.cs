namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Record equality compares all four strings ordinally, so scopes match only when every field
/// matches.
/// </summary>
public sealed record CommunicationCallbackScope(
    string ModelContext,
    string ModelRevision,
    string ProfileKey,
    string ProfileRevision);

/// <summary>
/// Credential-free representation of one callback credential for restoration.
/// Value equality does not prove that two snapshots share storage or lineage.
/// </summary>
public sealed record CommunicationCallbackIdentity(
    string ProviderKey,
    string EventKey,
    string EventType);
