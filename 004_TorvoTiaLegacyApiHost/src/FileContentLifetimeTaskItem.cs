/*
 * Declares immutable records for file scope, upload metadata, progress, verified content and
 * retention status, plus an exception that carries a failure value.
 */
#nullable enable

namespace TorvoTia.LegacyApi.Host;

using System.Collections.Immutable;
using System.Buffers;
using System.IO.Pipelines;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;

internal sealed record FileContentScope(
    string Context,
    string ModelRevision);

internal sealed record FileUploadMetadata(
    long Length,
    string Sha256,
    string MediaType,
    Guid InitialReference,
    DateTimeOffset UploadExpiresAtUtc,
    TimeSpan RetainAfterLastReference);

internal sealed record FileUploadProgress(
    Guid FileId,
    int NextChunk,
    long NextOffset);

internal sealed record VerifiedFileContent(
    Guid FileId,
    long Length,
    string Sha256,
    string MediaType);

/// <summary>
/// ExpiresAtUtc is nullable, so a status can hold no expiry time.
/// </summary>
internal sealed record FileRetentionStatus(
    int ReferenceCount,
    DateTimeOffset? ExpiresAtUtc,
    bool EligibleForExpiry);

/// <summary>
/// The message is the failure's ToString() text, and any given inner exception is kept.
/// </summary>
internal sealed class FileContentException(FileContentFailure failure, Exception? innerException = null)
    : InvalidOperationException(failure.ToString(), innerException)
{
    /// <summary>
    /// Holds the constructor's failure value so callers can branch on it instead of parsing the
    /// message.
    /// </summary>
    internal FileContentFailure Failure { get; } = failure;
}
