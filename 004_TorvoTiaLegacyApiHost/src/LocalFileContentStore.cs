/*
 * Stores uploaded file content in a private directory, with one crash-recoverable checkpoint per
 * file. Begin creates an empty content file and its checkpoint. Append writes chunks strictly in
 * order and checkpoints each chunk's end offset and digest. Complete checks the total length and
 * the whole-file SHA-256, then marks the content verified. Verified content is read by range and
 * kept alive by references, and it gets an expiry time when its last reference is released.
 * RemoveExpired deletes expired content. Every public operation runs under `gate`, and each state
 * change saves the checkpoint before updating memory.
 */
using System.Buffers;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Host;

internal sealed partial class LocalFileContentStore : IDisposable
{
    internal const int MaximumFileBytes = 64 * 1024 * 1024;
    internal const int MaximumTransferBytes = 1024 * 1024;
    /// <summary>
    /// With 4096 chunks of up to 1 MiB each, the chunk limit never blocks a file of the maximum 64
    /// MiB.
    /// </summary>
    internal const int MaximumChunks = 4096;
    private const int MaximumFiles = 128;
    /// <summary>
    /// This caps the sum of declared lengths across all live entries, not the bytes actually
    /// written.
    /// </summary>
    private const long MaximumReservedBytes = 256L * 1024 * 1024;
    private const int MaximumReferences = 1024;
    private const int CheckpointVersion = 1;
    private const string CheckpointSuffix = ".file-content-v1";
    private const int MaximumCheckpointBytes = 512 * 1024;
    private const int HistoryFormat = 1;
    private const string HistorySuffix = ".file-history-v1";
    private const int MaximumLogicalFiles = 128;
    private const int MaximumVersionsPerFile = 128;
    /// <summary>
    /// Duplicate properties, unknown members and missing required constructor parameters all make a
    /// checkpoint unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions CheckpointJson = new()
    {
        AllowDuplicateProperties = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };
    /// <summary>
    /// Guards every mutable field below.
    /// </summary>
    private readonly object gate = new();
    private readonly ReadAuditDirectory directory;
    private readonly FileStream ownership;
    private readonly TimeProvider clock;
    private readonly Dictionary<Guid, Entry> entries = [];
    private readonly Dictionary<Guid, VersionHistory> histories = [];
    /// <summary>
    /// Raised by each upload's declared length in Begin and lowered in RemoveExpired.
    /// </summary>
    private long reservedBytes;
    /// <summary>
    /// Counted against MaximumFiles in Begin alongside live entries.
    /// </summary>
    private int unreadableCheckpoints;
    private bool disposed;

    internal LocalFileContentStore(string privateDirectory, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(privateDirectory);
        ArgumentNullException.ThrowIfNull(clock);
        directory = ReadAuditDirectory.Open(privateDirectory);
        this.clock = clock;
        // Cleanup runs in reverse order of acquisition: open streams first, then the ownership
        // lock, then the directory.
        try
        {
            ownership = directory.LockFileContentStore();
            try
            {
                LoadCheckpoints();
            }
            catch
            {
                foreach (Entry entry in entries.Values)
                    entry.Stream?.Dispose();
                ownership.Dispose();
                throw;
            }
        }
        catch
        {
            directory.Dispose();
            throw;
        }
    }

    internal FileUploadProgress Begin(FileContentScope scope, FileUploadMetadata metadata)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The upload must still have time left when it begins.
            if (!IsValidScope(scope)
                || !IsValidMetadata(metadata)
                || metadata.UploadExpiresAtUtc <= clock.GetUtcNow())
            {
                throw new FileContentException(FileContentFailure.InvalidMetadata);
            }
            // Unreadable checkpoints still use a slot; for example, 100 entries plus 28 unreadable
            // reach the limit of 128. The byte test uses subtraction: with 200 MiB reserved, a 64
            // MiB request exceeds the 56 MiB left.
            if (entries.Count + unreadableCheckpoints >= MaximumFiles
                || metadata.Length > MaximumReservedBytes - reservedBytes)
            {
                throw new FileContentException(FileContentFailure.CapacityExceeded);
            }
            Guid id = Guid.NewGuid();
            var state = new Checkpoint(
                CheckpointVersion,
                id,
                scope,
                metadata with { Sha256 = metadata.Sha256.ToLowerInvariant() },
                [],
                false,
                null,
                new Dictionary<Guid, bool>
                {
                    [metadata.InitialReference] = true
                },
                null);
            FileStream? stream = null;
            Entry entry;
            try
            {
                stream = directory.CreatePrivateContent(id);
                stream.Flush(true);
                // The checkpoint is saved with replaceExisting false, so a new id cannot overwrite
                // an existing checkpoint.
                SaveCheckpoint(state, false);
            }
            catch (Exception error) when (IsStorageError(error))
            {
                // On failure, the new content file is deleted through its handle before the handle
                // is disposed. A Win32Exception from the delete is swallowed so that the storage
                // error is what gets reported.
                if (stream != null) try { try { ReadAuditDirectory.Delete(stream.SafeFileHandle); } catch (Win32Exception) { } } finally { stream.Dispose(); }
                throw new FileContentException(FileContentFailure.StorageFailure, error);
            }
            entry = new Entry(state)
            {
                Stream = stream
            };
            entries.Add(id, entry);
            reservedBytes += metadata.Length;
            return entry.Progress;
        }
    }

    internal FileUploadProgress Resume(FileContentScope scope, Guid id)
    {
        lock (gate)
        {
            Entry entry = Find(scope, id);
            RequireTransferAvailable(entry, clock.GetUtcNow());
            return entry.Progress;
        }
    }

    internal FileUploadProgress Append(
        FileContentScope scope,
        Guid id,
        int chunk,
        long offset,
        ReadOnlySpan<byte> bytes)
    {
        lock (gate)
        {
            Entry entry = Find(scope, id);
            RequireTransferAvailable(entry, clock.GetUtcNow());
            // Each chunk must be non-empty, at most 1 MiB, and lie entirely within the declared
            // length.
            if (chunk < 0 || chunk >= MaximumChunks
                || bytes.Length > MaximumTransferBytes
                || bytes.Length == 0
                || offset < 0
                || offset > entry.Metadata.Length
                || bytes.Length > entry.Metadata.Length - offset)
            {
                throw new FileContentException(FileContentFailure.InvalidChunk);
            }
            FileUploadProgress progress = entry.Progress;
            AcceptedChunk[] chunks = entry.State.Chunks;
            // A replay of an accepted chunk must cover exactly its original span. The stored bytes
            // are reread: a digest mismatch marks the entry Damaged, which blocks all later
            // transfers, while different incoming bytes are a ConflictingChunk. A matching replay
            // returns progress as it stood right after that chunk, not the current progress.
            if (chunk < progress.NextChunk)
            {
                long end = chunks[chunk].EndOffset;
                long start = chunk == 0 ? 0 : chunks[chunk - 1].EndOffset;
                if (offset != start || bytes.Length != end - start)
                    throw new FileContentException(FileContentFailure.ConflictingChunk);
                byte[] stored;
                try { stored = ReadBytes(entry.Stream, offset, bytes.Length); }
                catch (Exception error) when (IsStorageError(error)) { entry.Damaged = true; throw new FileContentException(FileContentFailure.StorageFailure, error); }
                if (Digest(stored) != chunks[chunk].Sha256)
                {
                    entry.Damaged = true;
                    throw new FileContentException(FileContentFailure.StorageFailure);
                }
                if (!bytes.SequenceEqual(stored))
                    throw new FileContentException(FileContentFailure.ConflictingChunk);
                return new FileUploadProgress(id, chunk + 1, end);
            }
            // A new chunk must use the next index and the next offset.
            if (entry.State.Verified || chunk != progress.NextChunk || offset != progress.NextOffset)
                throw new FileContentException(FileContentFailure.OutOfOrder);
            long next = offset + bytes.Length;
            // The bytes left after this chunk must still fit in the remaining slots. For example,
            // at chunk 4094 only one slot remains, so at most 1 MiB may be left.
            int remainingChunks = MaximumChunks - chunk - 1;
            if (entry.Metadata.Length - next > remainingChunks * (long)MaximumTransferBytes)
                throw new FileContentException(FileContentFailure.InvalidChunk);
            Checkpoint updated = entry.State with
            {
                Chunks = [.. chunks, new AcceptedChunk(next, Digest(bytes))]
            };
            // Bytes are written and flushed before Commit. If Commit then fails, the extra bytes
            // sit past the acknowledged end; a retry overwrites them, and RecoverContent trims
            // them at load.
            try
            {
                FileStream stream = entry.Stream;
                stream.Position = offset;
                stream.Write(bytes);
                // This trims any longer tail left by an earlier attempt that was never committed.
                if (stream.Length > next)
                    stream.SetLength(next);
                stream.Flush(true);
            }
            catch (Exception error) when (IsStorageError(error))
            {
                throw new FileContentException(FileContentFailure.StorageFailure, error);
            }
            Commit(entry, updated);
            return entry.Progress;
        }
    }

    internal VerifiedFileContent Complete(FileContentScope scope, Guid id)
    {
        lock (gate)
        {
            Entry entry = Find(scope, id);
            RequireTransferAvailable(entry, clock.GetUtcNow());
            // Completing content that is already verified simply returns its receipt again.
            if (entry.State.Verified)
                return entry.Receipt;
            if (entry.Progress.NextOffset != entry.Metadata.Length)
                throw new FileContentException(FileContentFailure.Incomplete);
            FileStream stream = entry.Stream;
            FileContentFailure? verificationFailure;
            try
            {
                verificationFailure = stream.Length != entry.Metadata.Length
                    ? FileContentFailure.LengthMismatch
                    : DigestContent(stream) != entry.Metadata.Sha256
                        ? FileContentFailure.HashMismatch
                        : null;
            }
            catch (Exception error) when (IsStorageError(error))
            {
                throw new FileContentException(FileContentFailure.StorageFailure, error);
            }
            // The failure is persisted, so that every later transfer call rethrows it through
            // RequireTransferAvailable.
            if (verificationFailure is { } failure)
            {
                Commit(entry, entry.State with { Failure = failure });
                throw new FileContentException(failure);
            }
            // Expiry is checked again because hashing up to 64 MiB takes time, and the upload may
            // expire in the meantime.
            RequireTransferAvailable(entry, clock.GetUtcNow());
            Commit(entry, entry.State with
            {
                Verified = true
            });
            return entry.Receipt;
        }
    }

    internal byte[] ReadRange(FileContentScope scope, Guid id, long offset, int count)
    {
        lock (gate)
        {
            return ReadVerifiedRange(FindVerified(scope, id), offset, count);
        }
    }

    /// <summary>
    /// A count of 0 is allowed only for an empty file. For example, with length 10, offset 10 and
    /// count 0 is rejected, but length 0 with offset 0 and count 0 yields an empty array.
    /// </summary>
    private byte[] ReadVerifiedRange(Entry entry, long offset, int count)
    {
        RequireRetained(entry, clock.GetUtcNow());
        long length = entry.Metadata.Length;
        if (offset < 0 || offset > length
            || count < 0 || count > MaximumTransferBytes
            || count > length - offset
            || count == 0 && length != 0)
        {
            throw new FileContentException(FileContentFailure.InvalidRange);
        }
        return ReadBytes(entry.Stream, offset, count);
    }

    internal FileRetentionStatus GetRetention(FileContentScope scope, Guid id)
    {
        lock (gate)
        {
            return RetentionAt(FindVerified(scope, id), clock.GetUtcNow());
        }
    }

    /// <summary>
    /// Adding a reference that is already active changes nothing, and a released reference can
    /// never be reactivated. A new reference clears any pending expiry, and the dictionary is
    /// copied before the change.
    /// </summary>
    internal FileRetentionStatus AddReference(FileContentScope scope, Guid id, Guid reference)
    {
        lock (gate)
        {
            Entry entry = FindVerified(scope, id);
            DateTimeOffset now = clock.GetUtcNow();
            RequireRetained(entry, now);
            if (reference == Guid.Empty)
                throw new FileContentException(FileContentFailure.InvalidReference);
            Dictionary<Guid, bool> references = entry.State.References;
            if (references.TryGetValue(reference, out bool active))
            {
                if (!active)
                    throw new FileContentException(FileContentFailure.InvalidReference);
                return RetentionAt(entry, now);
            }
            if (references.Count >= MaximumReferences)
                throw new FileContentException(FileContentFailure.CapacityExceeded);
            Commit(entry, entry.State with
            {
                References = new Dictionary<Guid, bool>(references) { [reference] = true },
                ExpiresAtUtc = null
            });
            return RetentionAt(entry, now);
        }
    }

    /// <summary>
    /// This does not check retention, so references can be released even on expired content.
    /// Releasing an already-released reference changes nothing.
    /// </summary>
    internal FileRetentionStatus ReleaseReference(FileContentScope scope, Guid id, Guid reference)
    {
        lock (gate)
        {
            Entry entry = FindVerified(scope, id);
            DateTimeOffset now = clock.GetUtcNow();
            Dictionary<Guid, bool> references = entry.State.References;
            if (!references.TryGetValue(reference, out bool active))
                throw new FileContentException(FileContentFailure.InvalidReference);
            if (active)
            {
                TimeSpan grace = entry.Metadata.RetainAfterLastReference;
                // An expiry is set only when the counted reference being released is the last one.
                // If now plus the grace period would overflow, the expiry is left null, so the
                // content never expires. For example, releasing with a one-day grace at time T
                // gives an expiry of T+1d.
                DateTimeOffset? expires = entry.ReferenceCount == 1 && grace <= DateTimeOffset.MaxValue - now
                    ? now + grace
                    : null;
                Commit(entry, entry.State with
                {
                    References = new Dictionary<Guid, bool>(references) { [reference] = false },
                    ExpiresAtUtc = expires
                });
            }
            return RetentionAt(entry, now);
        }
    }

    internal bool RemoveExpired(FileContentScope scope, Guid id)
    {
        lock (gate)
        {
            Entry entry = Find(scope, id);
            DateTimeOffset now = clock.GetUtcNow();
            // Verified content expires through its references, while a pending upload expires at
            // its upload deadline.
            bool expired = entry.State.Verified
                ? IsEligible(entry, now)
                : now >= entry.Metadata.UploadExpiresAtUtc;
            if (!expired)
                return false;
            // The checkpoint is deleted last, after its pending file and the content file. The
            // entry and its reserved bytes are dropped from memory only once every delete has
            // succeeded.
            try
            {
                directory.DeletePrivateFileIfPresent(PendingName(CheckpointName(id)));
                entry.Stream ??= directory.OpenPrivateContent(id);
                if (entry.Stream is { } stream)
                {
                    ReadAuditDirectory.Delete(stream.SafeFileHandle);
                    stream.Dispose();
                    entry.Stream = null;
                }
                directory.DeletePrivateFileIfPresent(CheckpointName(id));
            }
            catch (Exception error) when (IsStorageError(error))
            {
                throw new FileContentException(FileContentFailure.StorageFailure, error);
            }
            entries.Remove(id);
            reservedBytes -= entry.Metadata.Length;
            return true;
        }
    }

    private Entry Find(FileContentScope scope, Guid id)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A scope mismatch is reported the same way as an unknown id.
        if (!entries.TryGetValue(id, out Entry? entry)
            || entry.State.Scope != scope)
        {
            throw new FileContentException(FileContentFailure.UnknownFile);
        }
        return entry;
    }

    private Entry FindVerified(FileContentScope scope, Guid id)
    {
        Entry entry = Find(scope, id);
        if (!entry.State.Verified)
            throw new FileContentException(FileContentFailure.NotVerified);
        RequireContentAvailable(entry);
        return entry;
    }

    /// <summary>
    /// The checks run in a fixed order: expiry first, then stream availability, then any recorded
    /// verification failure.
    /// </summary>
    private static void RequireTransferAvailable(Entry entry, DateTimeOffset now)
    {
        if (entry.State.Verified)
            RequireRetained(entry, now);
        else if (now >= entry.Metadata.UploadExpiresAtUtc)
            throw new FileContentException(FileContentFailure.Expired);
        RequireContentAvailable(entry);
        if (entry.State.Failure is { } failure)
            throw new FileContentException(failure);
    }

    private static void RequireContentAvailable(Entry entry)
    {
        if (entry.Stream == null || entry.Damaged)
            throw new FileContentException(FileContentFailure.StorageFailure);
    }

    private static void RequireRetained(Entry entry, DateTimeOffset now)
    {
        if (IsEligible(entry, now))
            throw new FileContentException(FileContentFailure.Expired);
    }

    /// <summary>
    /// Content is eligible for removal only with no active or version references and an expiry that
    /// has been reached; a null expiry is never eligible.
    /// </summary>
    private static bool IsEligible(Entry entry, DateTimeOffset now) =>
        entry.ReferenceCount == 0
        && entry.State.ExpiresAtUtc is { } expires
        && now >= expires;

    /// <summary>
    /// The expiry is hidden while any version still references the content.
    /// </summary>
    private static FileRetentionStatus RetentionAt(Entry entry, DateTimeOffset now) => new(
        entry.ReferenceCount,
        entry.VersionReferenceCount == 0 ? entry.State.ExpiresAtUtc : null,
        IsEligible(entry, now));

    private static byte[] ReadBytes(FileStream stream, long offset, int count)
    {
        byte[] data = new byte[count];
        try
        {
            stream.Position = offset;
            stream.ReadExactly(data);
        }
        catch (Exception error) when (IsStorageError(error))
        {
            throw new FileContentException(FileContentFailure.StorageFailure, error);
        }
        return data;
    }

    private static bool IsValidScope(FileContentScope? scope) =>
        scope != null
        && IsScopePart(scope.Context)
        && IsScopePart(scope.ModelRevision);

    /// <summary>
    /// The hash may be upper or lower case here; the upload deadline must be in UTC, and the grace
    /// period must not be negative.
    /// </summary>
    private static bool IsValidMetadata(FileUploadMetadata? metadata) =>
        metadata != null
        && metadata.Length is >= 0 and <= MaximumFileBytes
        && metadata.InitialReference != Guid.Empty
        && metadata.Sha256 is { Length: 64 }
        && metadata.Sha256.All(Uri.IsHexDigit)
        && IsMediaType(metadata.MediaType)
        && metadata.UploadExpiresAtUtc.Offset == TimeSpan.Zero
        && metadata.RetainAfterLastReference >= TimeSpan.Zero;

    /// <summary>
    /// Scope parts must be 1 to 256 characters, not all whitespace, free of control characters, and
    /// free of unpaired surrogates.
    /// </summary>
    private static bool IsScopePart(string? value) =>
        value is { Length: > 0 and <= 256 }
        && !string.IsNullOrWhiteSpace(value)
        && !value.Any(char.IsControl)
        && IsWellFormed(value);

    /// <summary>
    /// The value must parse as a media type with no wildcard.
    /// </summary>
    private static bool IsMediaType(string? value)
    {
        return value is { Length: > 0 and <= 256 }
            && !value.Any(char.IsControl)
            && IsWellFormed(value)
            && MediaTypeHeaderValue.TryParse(value, out MediaTypeHeaderValue? mediaType)
            && mediaType?.MediaType is string parsed
            && !parsed.Contains('*');
    }

    private static bool IsWellFormed(string value)
    {
        for (int index = 0; index < value.Length;)
        {
            // TryGetRuneAt fails on an unpaired surrogate, which makes the whole string invalid.
            if (!Rune.TryGetRuneAt(value, index, out Rune rune))
                return false;
            index += rune.Utf16SequenceLength;
        }
        return true;
    }

    /// <summary>
    /// Disposing twice is harmless. The ownership lock and the directory are released even if
    /// disposing a stream throws.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            try
            {
                foreach (Entry entry in entries.Values)
                    entry.Stream?.Dispose();
                entries.Clear();
                histories.Clear();
            }
            finally
            {
                ownership.Dispose();
                directory.Dispose();
            }
        }
    }
}
