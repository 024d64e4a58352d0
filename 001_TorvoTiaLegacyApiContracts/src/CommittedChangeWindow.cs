namespace TorvoTia.LegacyApi.Contracts;

using System.Collections.Immutable;

/// <summary>Describes one immutable bounded read of committed changes.</summary>
/// <param name="Scope">The complete committed change scope that was inspected.</param>
/// <param name="FromPosition">The exclusive checkpoint position supplied by the subscriber.</param>
/// <param name="NextPosition">The committed position through which the complete bounded window is represented.</param>
/// <param name="IsCaughtUp">Whether the returned durable committed snapshot includes no later committed changes.</param>
/// <param name="Pages">The committed change pages represented by this window.</param>
public sealed record CommittedChangeWindow(
    CommittedChangeScope Scope,
    string FromPosition,
    string NextPosition,
    bool IsCaughtUp,
    ImmutableArray<CommittedChangePage> Pages);
