/*
 * Stores and reloads per-upload checkpoints and reconciles content files with them. Each
 * checkpoint is serialized to JSON and prefixed with the SHA-256 of that JSON. It is written under
 * a ".pending" name, flushed, and then published under its final name. On load, ReadCheckpoint
 * rejects any checkpoint whose version, id, scope, metadata, chunk list or references break the
 * store's rules. RecoverContent then checks the content file against the acknowledged chunks and
 * truncates any unacknowledged tail. Commit sets the in-memory state only after the checkpoint is
 * saved, so a failed save leaves memory as it was.
 */
using System.Buffers;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Host;

internal sealed partial class LocalFileContentStore
{
    /// <summary>
    /// Live state for one content id: the current checkpoint, the open content stream, and a
    /// Damaged flag that is set when stored bytes fail a reread. VersionReferenceCount counts
    /// published versions that point at this content; it is raised in PublishVersion and rebuilt at
    /// load by RestoreVersionReferences.
    /// </summary>
    private sealed class Entry(Checkpoint state)
    {
        internal Checkpoint State { get; set; } = state;
        internal FileUploadMetadata Metadata => State.Metadata;
        internal FileStream? Stream { get; set; }
        internal bool Damaged { get; set; }
        /// <summary>
        /// Because the chunk count doubles as the next chunk index, Append can compare incoming
        /// indexes directly against Chunks.Length.
        /// </summary>
        internal FileUploadProgress Progress => new(
            State.Id,
            State.Chunks.Length,
            CheckpointOffset(State));
        internal VerifiedFileContent Receipt => new(
            State.Id,
            Metadata.Length,
            Metadata.Sha256,
            Metadata.MediaType);
        internal int VersionReferenceCount { get; set; }
        /// <summary>
        /// Released references stay in the dictionary as false, so only entries marked true count
        /// here, alongside version references.
        /// </summary>
        internal int ReferenceCount =>
            VersionReferenceCount + State.References.Values.Count(active => active);
    }

    /// <summary>
    /// An immutable snapshot that is updated with `with` expressions. Callers copy the References
    /// dictionary before changing it, so an older snapshot is not mutated if a commit fails.
    /// </summary>
    private sealed record Checkpoint(
        int Version,
        Guid Id,
        FileContentScope Scope,
        FileUploadMetadata Metadata,
        AcceptedChunk[] Chunks,
        bool Verified,
        FileContentFailure? Failure,
        Dictionary<Guid, bool> References,
        DateTimeOffset? ExpiresAtUtc);

    /// <summary>
    /// EndOffset is cumulative. For example, chunks ending at 1048576 and 1500000 mean the second
    /// chunk holds 451424 bytes.
    /// </summary>
    private readonly record struct AcceptedChunk(long EndOffset, string Sha256);

    private static string CheckpointName(Guid id) => $"{id:N}{CheckpointSuffix}";
    private static string PendingName(string name) => name + ".pending";

    private static long CheckpointOffset(Checkpoint state) =>
        state.Chunks.Length == 0 ? 0 : state.Chunks[^1].EndOffset;

    private static string Digest(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Only these exception types are treated as storage faults and turned into StorageFailure; any
    /// other exception propagates unchanged.
    /// </summary>
    private static bool IsStorageError(Exception error) =>
        error is IOException or UnauthorizedAccessException or Win32Exception;

    /// <summary>
    /// The stream is rewound first because appends and reads leave its position anywhere.
    /// </summary>
    private static string DigestContent(FileStream stream)
    {
        stream.Position = 0;
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private void Commit(Entry entry, Checkpoint next)
    {
        try { SaveCheckpoint(next, true); }
        catch (Exception error) when (IsStorageError(error))
        {
            throw new FileContentException(FileContentFailure.StorageFailure, error);
        }
        entry.State = next;
    }

    private void SaveCheckpoint(Checkpoint state, bool replaceExisting)
    {
        SaveSealedCheckpoint(CheckpointName(state.Id), state, replaceExisting);
    }

    /// <summary>
    /// The on-disk layout is 32 bytes of SHA-256 over the JSON, followed by the JSON itself. A
    /// leftover pending file is deleted before creating a new one. Flush(true) runs before
    /// publishing, so the final name only ever points at flushed bytes.
    /// </summary>
    private void SaveSealedCheckpoint<T>(string name, T state, bool replaceExisting)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state, CheckpointJson);
        if (json.Length > MaximumCheckpointBytes)
            throw new IOException("File content checkpoint exceeds the storage format limit.");
        string pending = PendingName(name);
        directory.DeletePrivateFileIfPresent(pending);
        using FileStream file = directory.CreatePendingPackage(pending, FileShare.None);
        bool published = false;
        try
        {
            file.Write(SHA256.HashData(json));
            file.Write(json);
            file.Flush(true);
            ReadAuditDirectory.PublishPackage(file.SafeFileHandle, name, replaceExisting);
            published = true;
        }
        finally
        {
            // If publishing did not happen, the pending file is deleted through its handle. A
            // Win32Exception from that delete is swallowed so that the original error is the one
            // that propagates.
            if (!published)
            {
                try { ReadAuditDirectory.Delete(file.SafeFileHandle); }
                catch (Win32Exception) { }
            }
        }
    }

    private static bool TryGetCheckpointId(string name, string suffix, out Guid id)
    {
        id = default;
        // The name must be exactly 32 hex characters of an "N"-format Guid followed by the suffix.
        return name.Length == 32 + suffix.Length
            && name.EndsWith(suffix, StringComparison.Ordinal)
            && Guid.TryParseExact(name.AsSpan(0, 32), "N", out id);
    }

    private Checkpoint ReadCheckpoint(string name, Guid id)
    {
        Checkpoint? state = ReadSealedCheckpoint<Checkpoint>(name);
        // A null result fails the first test, because state?.Version is then null. The id taken
        // from the file name must match the id stored inside the checkpoint.
        if ((state?.Version != CheckpointVersion)
            || state.Id != id
            || id == Guid.Empty
            || !IsValidScope(state.Scope)
            || !IsValidMetadata(state.Metadata)
            || !IsDigest(state.Metadata.Sha256)
            || !HasValidProgress(state)
            || !HasValidReferences(state))
        {
            throw new InvalidDataException("Invalid file content checkpoint.");
        }
        return state;
    }

    /// <summary>
    /// End offsets must strictly increase and stay within the declared length. Each chunk may span
    /// at most MaximumTransferBytes and must carry a lowercase hex digest.
    /// </summary>
    private static bool HasValidProgress(Checkpoint state)
    {
        if (state.Chunks == null || state.Chunks.Length > MaximumChunks)
            return false;
        long end = 0;
        foreach (AcceptedChunk chunk in state.Chunks)
        {
            if (chunk.EndOffset <= end
                || chunk.EndOffset > state.Metadata.Length
                || chunk.EndOffset - end > MaximumTransferBytes
                || !IsDigest(chunk.Sha256))
            {
                return false;
            }
            end = chunk.EndOffset;
        }
        long remaining = state.Metadata.Length - end;
        // The remaining bytes must fit in the unused chunk slots; for example, with 10 chunks
        // accepted, at most 4086 MiB may remain. A verified checkpoint must be complete with no
        // failure. An unverified one may record only a hash or length mismatch, and only once
        // every byte has been acknowledged.
        return remaining <= (MaximumChunks - state.Chunks.Length) * (long)MaximumTransferBytes
            && (state.Verified
                ? remaining == 0 && state.Failure is null
                : state.Failure is null || (remaining == 0
                    && state.Failure is FileContentFailure.HashMismatch
                        or FileContentFailure.LengthMismatch));
    }

    private static bool HasValidReferences(Checkpoint state)
    {
        Dictionary<Guid, bool>? references = state.References;
        // The initial reference must always be present.
        if (references == null || references.Count > MaximumReferences
            || references.ContainsKey(Guid.Empty)
            || !references.TryGetValue(state.Metadata.InitialReference, out _))
            return false;
        // A pending upload must have exactly its initial reference, still active, and no expiry.
        if (!state.Verified)
            return references.Count == 1 && references.TryGetValue(
                state.Metadata.InitialReference, out bool active) && active
                && state.ExpiresAtUtc == null;
        // For verified content, an expiry is allowed only if it is in UTC and no reference is
        // still active.
        return state.ExpiresAtUtc is not { } expires
            || expires.Offset == TimeSpan.Zero
            && !references.Values.Any(active => active);
    }

    private static bool IsDigest(string? hash) =>
        hash is { Length: 64 } && hash.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// Verified content must match the acknowledged length and the full digest exactly. A pending
    /// file may run up to one transfer past the acknowledged end, which is a write that was not yet
    /// checkpointed. That tail is dropped after every acknowledged chunk has been rehashed.
    /// </summary>
    private static void RecoverContent(Checkpoint state, FileStream stream)
    {
        long acknowledged = CheckpointOffset(state);
        long length = stream.Length;
        if (state.Verified)
        {
            if (length != acknowledged || DigestContent(stream) != state.Metadata.Sha256)
                throw new InvalidDataException("Verified file content does not match the checkpoint.");
            return;
        }
        if (length < acknowledged || length > state.Metadata.Length
            || length - acknowledged > MaximumTransferBytes)
        {
            throw new InvalidDataException("Invalid size for a pending file upload.");
        }
        CheckAcknowledgedChunks(state, stream, acknowledged);
        if (length > acknowledged)
        {
            stream.SetLength(acknowledged);
            stream.Flush(true);
        }
    }

    private static void CheckAcknowledgedChunks(Checkpoint state, FileStream stream, long end)
    {
        if (end == 0)
            return;
        // A single buffer of min(end, MaximumTransferBytes) bytes is enough, because
        // HasValidProgress has already capped every chunk at that size. It is returned cleared.
        byte[] buffer = ArrayPool<byte>.Shared.Rent((int)Math.Min(end, MaximumTransferBytes));
        try
        {
            long start = 0;
            stream.Position = 0;
            foreach (AcceptedChunk chunk in state.Chunks)
            {
                Span<byte> data = buffer.AsSpan(0, (int)(chunk.EndOffset - start));
                stream.ReadExactly(data);
                if (Digest(data) != chunk.Sha256)
                    throw new InvalidDataException("Acknowledged chunk does not match the checkpoint.");
                start = chunk.EndOffset;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, true);
        }
    }
}
