/*
 * Keeps a replayable committed-change reader in one checkpoint file inside a local directory: a
 * four-byte format tag, a 16-byte revision Guid, then the reader's state as strict JSON. Create
 * validates a publication and snapshot, then writes the first checkpoint under a directory lock.
 * Open reads the header and JSON, checks the scope and restores a reader. Apply takes the same
 * lock, compares the file's revision with the one this instance holds, applies a page and
 * publishes a replacement with a new revision. Publish writes a temporary file, flushes it and
 * moves it over the checkpoint name.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Local-file publication of committed change facts. The replayable model
/// and its public checkpoint retain the same original window suffix, and
/// their one-time replacement is exchanged through a revision-bound
/// checkpoint. <c>Open</c> cannot establish that two independently supplied
/// publications are the same endpoint's committed truth. Pair the
/// checkpoint with same-endpoint identity and explicit freshness; a
/// checkpoint that is only found at the replica path can be stale or
/// forked. Updates of one checkpoint must be serialized and both objects
/// must remain alive. A revision token or cache may fence local use only;
/// serialized values are Copy-data, not capabilities. The Copy-data value is
/// not an authenticated transport/channel checkpoint and grants no retained
/// query or authorization resource.
/// </summary>
public sealed class CommittedChangeReplica
{
    private const string CheckpointName = "committed-change-replica.v1";
    /// <summary>
    /// Created on demand and held open with FileShare.None for the length of a Create or Apply; the
    /// file itself is never deleted.
    /// </summary>
    private const string LockName = "committed-change-replica.lock";
    /// <summary>
    /// Every checkpoint starts with these four bytes, and ReadRevision rejects any other tag.
    /// </summary>
    private static ReadOnlySpan<byte> Format => "CCR1"u8;

    /// <summary>
    /// The second argument makes encoding throw on invalid input, so GetByteCount detects text such
    /// as an unpaired surrogate that cannot become UTF-8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Duplicate or unknown properties, missing required constructor parameters and nulls in
    /// non-nullable members all throw JsonException, which Open turns into InvalidDataException;
    /// the enum converter accepts names only, not integers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters =
        {
            new ReplicaValueConverter(),
            new JsonStringEnumConverter<CommittedRecordChangeKind>(
                JsonNamingPolicy.CamelCase, false),
        },
    };

    private readonly string directory;
    /// <summary>
    /// The revision this instance read or published; Apply treats any other revision in the file
    /// header as a newer or foreign checkpoint.
    /// </summary>
    private readonly Guid revision;
    private readonly CommittedChangeReader reader;

    private CommittedChangeReplica(
        string directory, Guid revision, CommittedChangeReader reader)
    {
        this.directory = directory;
        this.revision = revision;
        this.reader = reader;
    }

    public CommittedChangeScope Scope => reader.Scope;

    public CommittedChangeView View => reader.View;

    public CommittedChangeWindowResult ReadWindow(
        CommittedChangeScope scope, string? fromPosition, int maxPages) =>
        reader.ReadWindow(scope, fromPosition, maxPages);

    /// <summary>
    /// Caller selects an empty replica directory. Create the first checkpoint
    /// bound to the supplied endpoint publication and committed page.
    /// </summary>
    public static CommittedChangeReplicaResult Create(
        string directory,
        SavedFilterPublication publication,
        CommittedChangeSnapshot snapshot)
    {
        // The publication and snapshot are validated before the directory is touched, so a
        // rejected snapshot returns its diagnostic with nothing written.
        var opened = CommittedChangeReader.Open(publication, snapshot);
        if (opened.Reader is not { } reader)
            return new CommittedChangeReplicaResult(null, opened.Diagnostic, false);
        directory = LocalDirectory(directory);
        // The lock covers both the existence check and Publish, so two creators that both take it
        // cannot both publish a first checkpoint.
        using var guard = Lock(directory);
        if (File.Exists(Path.Combine(directory, CheckpointName)))
            return new CommittedChangeReplicaResult(
                null,
                new CommittedChangeDiagnostic(
                    "CHANGE_REPLICA_ALREADY_EXISTS", "/replica"),
                false);
        // Publish is called with replace false, so File.Move also throws if a checkpoint appears
        // by another route.
        return new CommittedChangeReplicaResult(
            Publish(directory, reader, false), null, false);
    }

    /// <summary>
    /// Restore the latest replica checkpoint copied from the same committed
    /// endpoint. Its captured page is validated against independently supplied
    /// endpoint publication, scope, ordering, and range before re-anchor.
    /// A content fact alone cannot prove same-endpoint lineage; supply that
    /// identity, and a fresh or stable-witnessed observation from elsewhere,
    /// outside this local checkpoint exchange.
    /// </summary>
    public static CommittedChangeReplicaResult Open(
        string directory, SavedFilterPublication publication, CommittedChangeScope scope)
    {
        directory = LocalDirectory(directory);
        // Open takes no lock; the checkpoint is shared for reading and deletion, so this handle
        // does not hold the name against other users.
        using var stream = OpenCheckpoint(directory);
        // Consumes exactly the 20 header bytes and leaves the stream positioned at the JSON.
        var revision = ReadRevision(stream);
        ReplicaState state;
        try
        {
            // A literal JSON null is treated like malformed input.
            state = JsonSerializer.Deserialize<ReplicaState>(stream, Json)
                ?? throw new JsonException();
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("Invalid committed change replica.", e);
        }
        // The stored scope is checked against the caller's scope before any restore, so a mismatch
        // returns a diagnostic and no reader.
        if (!CommittedChangeReader.MatchesScope(scope, state.Scope))
            return new CommittedChangeReplicaResult(
                null,
                new CommittedChangeDiagnostic("CHANGE_SCOPE_MISMATCH", "/replica/scope"),
                false);
        // Restore validates the stored records, deletions and pages against the supplied
        // publication rather than trusting the file.
        var restored = CommittedChangeReader.Restore(
            publication, state.Scope, state.Position, state.Records,
            state.Deletions, state.Pages);
        // The header revision becomes this instance's revision, which later lets Apply detect a
        // checkpoint replaced since this Open.
        return new CommittedChangeReplicaResult(
            restored.Reader is { } reader
                ? new CommittedChangeReplica(directory, revision, reader)
                : null,
            restored.Diagnostic,
            false);
    }

    public CommittedChangeReplicaResult Apply(CommittedChangePage page)
    {
        // The lock spans the revision check, the page apply and the publish, so check-then-replace
        // cannot interleave with another locked writer.
        using var guard = Lock(directory);
        // A missing checkpoint yields null, which never equals a revision, so it also reports
        // STALE_CHANGE_REPLICA.
        if (ReadCurrentRevision() != revision)
            return new CommittedChangeReplicaResult(
                this,
                new CommittedChangeDiagnostic("STALE_CHANGE_REPLICA", "/replica"),
                false);
        var update = reader.Apply(page);
        // A diagnostic or a replayed page returns this same instance and writes no new checkpoint.
        if (update.Diagnostic is not null || update.IsReplay)
            return new CommittedChangeReplicaResult(
                this, update.Diagnostic, update.IsReplay);
        // Success returns a new replica with a new revision; this instance now holds an outdated
        // revision, so any further Apply on it reports stale.
        return new CommittedChangeReplicaResult(
            Publish(directory, update.Reader!, true), null, false);
    }

    /// <summary>
    /// Only a missing file maps to null; a bad header or any other I/O failure propagates.
    /// </summary>
    private Guid? ReadCurrentRevision()
    {
        try
        {
            using var stream = OpenCheckpoint(directory);
            return ReadRevision(stream);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    private static CommittedChangeReplica Publish(
        string directory, CommittedChangeReader reader, bool replace)
    {
        var state = new ReplicaState(
            reader.Scope,
            reader.View.Position,
            [.. reader.View.Records.Values],
            reader.View.Deletions,
            [.. reader.RetainedPages()]);
        // Every publish gets a fresh revision, so each checkpoint file has a distinct header.
        var replica = new CommittedChangeReplica(
            directory, Guid.NewGuid(), reader);
        // The temporary file sits in the same directory so the final move stays on the same
        // volume.
        var name = Path.Combine(directory, ".committed-change-replica-" +
            Guid.NewGuid().ToString("N") + ".tmp");
        var temporaryExists = false;
        try
        {
            // CreateNew fails instead of reusing an existing file of that name.
            using (var stream = new FileStream(
                name, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only once creation has succeeded, so the finally block deletes only a file
                // this call made.
                temporaryExists = true;
                stream.Write(Format);
                stream.Write(replica.revision.ToByteArray());
                JsonSerializer.Serialize(stream, state, Json);
                // Flush(true) pushes the data to disk before the move publishes it under the
                // checkpoint name.
                stream.Flush(true);
            }
            File.Move(name, Path.Combine(directory, CheckpointName), replace);
            // After the move the temporary name no longer exists, so it must not be deleted.
            temporaryExists = false;
            return replica;
        }
        finally
        {
            if (temporaryExists)
                File.Delete(name);
        }
    }

    private static Guid ReadRevision(Stream stream)
    {
        // Four bytes of format tag followed by the 16-byte Guid.
        Span<byte> buffer = stackalloc byte[4 + 16];
        // A file shorter than 20 bytes throws EndOfStreamException here.
        stream.ReadExactly(buffer);
        var revision = new Guid(buffer[4..]);
        if (!buffer[..4].SequenceEqual(Format) || revision == Guid.Empty)
            throw new InvalidDataException("Invalid committed change replica header.");
        return revision;
    }

    /// <summary>
    /// A second open while the lock is held throws instead of waiting.
    /// </summary>
    private static FileStream Lock(string directory) => new(
        OrdinaryPath(directory, LockName), FileMode.OpenOrCreate,
        FileAccess.ReadWrite, FileShare.None);

    private static FileStream OpenCheckpoint(string directory) => new(
        OrdinaryPath(directory, CheckpointName), FileMode.Open,
        FileAccess.Read, FileShare.Read | FileShare.Delete);

    /// <summary>
    /// A directory or reparse point at the name is rejected; a missing file passes, so Lock can
    /// create it.
    /// </summary>
    private static string OrdinaryPath(string directory, string name)
    {
        var path = Path.Combine(directory, name);
        try
        {
            if ((File.GetAttributes(path) &
                (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Expected an ordinary replica file.");
        }
        catch (FileNotFoundException)
        {
        }
        return path;
    }

    private static string LocalDirectory(string path)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(path));
        if (OperatingSystem.IsWindows())
        {
            var root = directory.Root.FullName;
            // On Windows only drive-letter roots of length 3 such as C:\ pass; a UNC root like
            // \\host\share\ is longer and fails, as do a colon after the root and network drives.
            if (root.Length != 3 || root[1] != ':' ||
                directory.FullName.AsSpan(root.Length).Contains(':') ||
                new DriveInfo(root).DriveType == DriveType.Network)
                throw new ArgumentException(
                    "Supply a local replica directory.", nameof(path));
        }
        // Each ancestor up to the root must be a real directory and not a reparse point; a missing
        // one makes GetAttributes throw.
        for (DirectoryInfo? item = directory; item is not null; item = item.Parent)
            if ((File.GetAttributes(item.FullName) &
                (FileAttributes.Directory | FileAttributes.ReparsePoint)) !=
                FileAttributes.Directory)
                throw new ArgumentException(
                    "Supply an existing replica directory without redirection.",
                    nameof(path));
        return directory.FullName;
    }

    private sealed class ReplicaValueConverter : JsonConverter<LegacyValue>
    {
        private static readonly LegacyValue.Converter WireWriter = new();

        public override LegacyValue Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Null:
                    // JSON null reads back as the default LegacyValue.
                    return default;
                case JsonTokenType.String:
                    return LegacyValue.FromText(reader.GetString());
                // Only numbers that fit in a long are accepted; fractions or larger values fall
                // through to the default case and throw.
                case JsonTokenType.Number when reader.TryGetInt64(out var number):
                    return LegacyValue.FromInteger(number);
                case JsonTokenType.True:
                case JsonTokenType.False:
                    return LegacyValue.FromBoolean(reader.GetBoolean());
                case JsonTokenType.StartArray:
                    // Arrays appear only for text that Write could not express as UTF-8.
                    return ReadTextCodeUnits(ref reader);
                default:
                    throw new JsonException("Invalid replica value.");
            }
        }

        public override void Write(
            Utf8JsonWriter writer,
            LegacyValue value,
            JsonSerializerOptions options)
        {
            var text = value.GetString();
            if (text is not null)
            {
                try
                {
                    _ = StrictUtf8.GetByteCount(text);
                }
                catch (EncoderFallbackException)
                {
                    writer.WriteStartArray();
                    foreach (var unit in text)
                        writer.WriteNumberValue(unit);
                    writer.WriteEndArray();
                    return;
                }
            }
            // Every other value is written by LegacyValue's own converter.
            WireWriter.Write(writer, value, options);
        }

        private static LegacyValue ReadTextCodeUnits(ref Utf8JsonReader reader)
        {
            var text = new StringBuilder();
            // Each element must be a number that fits in a ushort; any other token, or input that
            // ends before EndArray, throws.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                    return LegacyValue.FromText(text.ToString());
                if (reader.TokenType != JsonTokenType.Number ||
                    !reader.TryGetUInt16(out var unit))
                    break;
                // The cast keeps unpaired surrogates exactly, so such text round-trips unchanged.
                text.Append((char)unit);
            }
            throw new JsonException("Invalid replica text.");
        }
    }

    /// <summary>
    /// The JSON body that follows the header, with camel-case property names.
    /// </summary>
    private sealed record ReplicaState(
        CommittedChangeScope Scope,
        string Position,
        ImmutableArray<LegacyRecord> Records,
        ImmutableSortedDictionary<int, string> Deletions,
        ImmutableArray<RetainedChangePage> Pages);
}
