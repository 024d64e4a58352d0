/*
 * Lists owner declarations for addressed fields under a conflict profile and a policy revision
 * string.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ExchangeFieldOwnership(
    ExchangeConflictFieldAddress Field,
    ExchangeFieldOwner Owner);

public sealed record ExchangeOwnershipPolicy(
    ExchangeConflictProfile Profile,
    string PolicyRevision,
    ImmutableArray<ExchangeFieldOwnership> Declarations);
