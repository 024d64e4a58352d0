namespace TorvoTia.LegacyApi.Contracts;

using System.Collections.Immutable;

/// <summary>Represents an internal immutable page of committed changes from one proven retained interval.</summary>
/// <param name="FromPosition">The earlier proven committed boundary retained by this page.</param>
/// <param name="ToPosition">The later proven committed boundary retained by this page.</param>
/// <param name="Changes">The committed changes observable within this retained interval.</param>
internal sealed record RetainedChangePage(
    string FromPosition,
    string ToPosition,
    ImmutableArray<CommittedRecordChange> Changes);
