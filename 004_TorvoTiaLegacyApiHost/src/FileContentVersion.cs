#nullable enable

namespace TorvoTia.LegacyApi.Host;

/// <summary>
/// One published version of a logical file: its id, the version it follows (null for the first)
/// and the verified content it names.
/// </summary>
internal sealed record FileContentVersion(
    Guid VersionId,
    Guid? PredecessorId,
    VerifiedFileContent Content);
