/*
 * Records naming an exchange batch: its scope of node, profile, mapping revisions and source and
 * destination publication pins, the position range it covers, and where its source data came from.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeBatchScope(
    string NodeId,
    string ProfileId,
    string ProfileRevision,
    ExchangePublicationPin Source,
    ExchangePublicationPin Destination,
    string MappingRevision,
    string? ReverseMappingRevision)
{
    /// <summary>
    /// Checks only the string tokens; the reverse mapping revision may be absent, but if present it
    /// must be valid.
    /// </summary>
    internal bool HasValidIdentity() =>
        OpaqueQueryToken.IsValid(NodeId) &&
        OpaqueQueryToken.IsValid(ProfileId) &&
        OpaqueQueryToken.IsValid(ProfileRevision) &&
        OpaqueQueryToken.IsValid(MappingRevision) &&
        (ReverseMappingRevision is null ||
         OpaqueQueryToken.IsValid(ReverseMappingRevision));
    /// <summary>
    /// Both pins must equal the mapping's, and a batch may not exchange a publication with itself.
    /// </summary>
    internal bool MatchesPublications(ExchangeMapping mapping)
        => Source == mapping.Source &&
           Destination == mapping.Destination &&
           Source != Destination;
}

public sealed record ExchangeBatchIdentity(
    ExchangeBatchScope Scope,
    string BatchId,
    string FromPosition,
    string ToPosition);

public sealed record ExchangeBatchSource(
    ExchangePublicationPin Origin,
    string Revision,
    string CausationId);
