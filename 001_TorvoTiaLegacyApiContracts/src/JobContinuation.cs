/*
 * Records describing a job's input, its resume checkpoint, a fenced lease and the result artifact;
 * the Initial checkpoint starts at position 0 with no token.
 */
namespace TorvoTia.LegacyApi.Contracts;

public sealed record JobInput(
    string Scope,
    string SourceRevision,
    string Sha256,
    long TotalRows);

public sealed record JobCheckpoint(long Position, string? ContinuationToken)
{
    public static JobCheckpoint Initial { get; } = new(0, null);
}

public sealed record JobLease(long Fence, DateTimeOffset ExpiresAtUtc);

public sealed record JobResultMetadata(
    string ArtifactId,
    long ByteLength,
    string Sha256);
