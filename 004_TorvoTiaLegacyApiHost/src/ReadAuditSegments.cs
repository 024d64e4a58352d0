/*
 * Persists batches of read audit entries as sealed JSON-lines segment files, deletes sealed
 * segments once they are older than the retention period, and captures a verified, ordered
 * selection of segments for later export. Write builds the header, records and seal in memory,
 * hashes them with SHA-256, and writes the file only after the size check passes. Expire and the
 * Snapshot path both go through ReadSeal, which accepts a file only if its header, seal layout,
 * seal time and digest all match. A Snapshot records each segment's digest at capture, and Replay
 * reads the segments again and refuses any whose digest has changed.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Host;

/// <summary>
/// Writes sealed read audit segments, expires them after retention and captures verified
/// selections of them for export.
/// </summary>
internal sealed class ReadAuditSegments
{
    /// <summary>
    /// Upper bound on records per segment when reading back; ReadRecords rejects a segment holding
    /// more than this.
    /// </summary>
    internal const int BatchSize = 256;
    private const int MaxSegmentBytes = 1_048_576;
    private const int TimestampWidth = 19;
    private const string Prefix = "legacyapi-read-v1-";
    private const string Extension = ".jsonl";
    private const string SealStart = "{\"sealedUtcTicks\":\"";
    private const string SealDigest = "\",\"sha256\":\"";
    private const string SealEnd = "\"}\n";
    /// <summary>
    /// Fixed seal size: 19 + 19 + 12 + 64 + 3 = 117 bytes, so ReadSeal can locate the seal as the
    /// last 117 bytes of the file.
    /// </summary>
    private static readonly int SealWidth = SealStart.Length + TimestampWidth +
        SealDigest.Length + DigestWidth + SealEnd.Length;
    /// <summary>
    /// Uppercase hex of a 32-byte SHA-256 digest.
    /// </summary>
    private const int DigestWidth = 64;
    private readonly ReadAuditRetentionOptions options;
    private readonly TimeProvider clock;

    /// <summary>
    /// Web defaults give camelCase names; nulls are omitted when writing, and readers using these
    /// options reject numbers written as strings, unknown properties and duplicate properties.
    /// </summary>
    internal static readonly JsonSerializerOptions RecordJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = false,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false
    };

    public ReadAuditSegments(ReadAuditRetentionOptions options, TimeProvider clock)
    {
        this.options = options;
        this.clock = clock;
    }

    /// <summary>
    /// Segment names embed the opening tick as 19 zero-padded digits plus a GUID in N form, which
    /// is the exact shape TryOpenTime accepts.
    /// </summary>
    internal void Write(IReadOnlyList<ReadAuditEntry> batch)
    {
        using var directory = ReadAuditDirectory.Open(options.Directory);
        var openedTicks = clock.GetUtcNow().UtcTicks;
        var name = string.Create(
            CultureInfo.InvariantCulture,
            $"{Prefix}{openedTicks.ToString("D19", CultureInfo.InvariantCulture)}-{Guid.NewGuid():N}{Extension}");
        var records = new MemoryStream();
        try
        {
            records.Write(Header(name));
            var lastTicks = openedTicks;
            foreach (var entry in batch)
            {
                JsonSerializer.Serialize(records, entry, RecordJson);
                records.WriteByte(10);
                lastTicks = Math.Max(lastTicks, entry.Utc.UtcTicks);
            }
            // Checked before the file is created, so an oversized batch throws without leaving a
            // partial segment on disk.
            if (records.Length + SealWidth > MaxSegmentBytes)
            {
                throw new IOException("Read audit segment exceeds the storage format limit.");
            }
            using var file = directory.Create(name);
            var contents = records.GetBuffer();
            file.Write(contents.AsSpan(0, checked((int)records.Length)));
            // The seal time is never earlier than the opening tick or any entry time; ReadSeal
            // rejects a seal older than the opening tick.
            var sealedTicks = Math.Max(lastTicks, clock.GetUtcNow().UtcTicks);
            var seal = Encoding.ASCII.GetBytes(string.Create(
                CultureInfo.InvariantCulture,
                $"{SealStart}{sealedTicks.ToString("D19", CultureInfo.InvariantCulture)}{SealDigest}"));
            // The seal prefix is appended to the in-memory copy so the digest covers the header,
            // every record and the seal text up to the digest itself, matching the range ReadSeal
            // hashes.
            records.Write(seal);
            var digest = Convert.ToHexString(SHA256.HashData(records.GetBuffer().AsSpan(
                0,
                checked((int)records.Length))));
            file.Write(seal);
            file.Write(Encoding.ASCII.GetBytes(digest + SealEnd));
            file.Flush(flushToDisk: true);
        }
        finally
        {
            records.Dispose();
        }
    }

    /// <summary>
    /// Removes sealed segments older than retention.
    /// </summary>
    internal int Expire(CancellationToken stoppingToken = default) =>
        Expire(stoppingToken, null);

    /// <summary>
    /// Returns the number of storage failures, not the number of deleted segments; other exception
    /// types propagate.
    /// </summary>
    internal int Expire(CancellationToken stoppingToken, Action<Exception>? reportFailure)
    {
        // Example: a 30-day retention makes cutoff the current tick minus 30 days of ticks; a
        // negative cutoff means nothing can be old enough.
        var cutoff = clock.GetUtcNow().UtcTicks - options.Retention.Ticks;
        if (cutoff < 0) return 0;
        using var directory = ReadAuditDirectory.Open(options.Directory);
        var failures = 0;
        foreach (var name in directory.Names())
        {
            if (stoppingToken.IsCancellationRequested) break;
            // A seal is never earlier than its opening tick, so a name opened after the cutoff
            // cannot be expired and is skipped without opening the file.
            if (!TryOpenTime(name, out var opened) || opened > cutoff) continue;
            try
            {
                using var file = directory.OpenForExpiration(name);
                // Cancellation is checked again after the slow verification so no deletion starts
                // once stopping has been requested.
                if (file is not null && IsExpired(file, name, opened, cutoff) &&
                    !stoppingToken.IsCancellationRequested)
                {
                    // Deletion goes through the handle that was read and verified, rather than by
                    // name.
                    ReadAuditDirectory.Delete(file.SafeFileHandle);
                }
            }
            catch (Exception error) when (ReadAuditRetention.IsStorageFailure(error))
            {
                failures++;
                reportFailure?.Invoke(error);
            }
        }
        return failures;
    }

    private static bool TryOpenTime(string name, out long opened)
    {
        opened = 0;
        // Example: 18 prefix chars + 19 digits + '-' + 32 hex digits + 6 extension chars = 76
        // characters.
        return name.Length == Prefix.Length + TimestampWidth + 1 + 32 + Extension.Length &&
            name.StartsWith(Prefix, StringComparison.Ordinal) &&
            name.EndsWith(Extension, StringComparison.Ordinal) &&
            name[Prefix.Length + TimestampWidth] == '-' &&
            Guid.TryParseExact(name.AsSpan(Prefix.Length + TimestampWidth + 1, 32), "N", out _) &&
            TryTime(name.AsSpan(Prefix.Length, TimestampWidth), out opened);
    }

    private static bool TryTime(ReadOnlySpan<char> text, out long ticks)
    {
        // NumberStyles.None accepts only digits, with no sign or whitespace; values above the
        // largest DateTimeOffset tick are rejected.
        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ticks) &&
            ticks <= DateTimeOffset.MaxValue.UtcTicks;
    }

    /// <summary>
    /// The header embeds the segment's own name, so a file stored under a different name fails the
    /// header check in ReadSeal.
    /// </summary>
    private static byte[] Header(string name)
    {
        return Encoding.ASCII.GetBytes(
            "{\"format\":\"torvotia.legacyapi.read-audit.v1\",\"segment\":\"" + name + SealEnd);
    }

    private bool IsExpired(FileStream file, string name, long opened, long cutoff)
    {
        var verified = ReadSeal(file, name, opened, cutoff);
        // The clock is read again here, so the seal must still be at least one full retention
        // period old at this moment.
        return verified is not null && verified.Value.SealedAt <= clock.GetUtcNow().UtcTicks - options.Retention.Ticks;
    }

    private static VerifiedSegment? ReadSeal(FileStream file, string name, long opened, long cutoff)
    {
        var header = Header(name);
        var length = file.Length;
        // At least one byte must lie between header and seal, and files over the format limit are
        // rejected before the whole file is read into memory.
        if (length <= header.Length + SealWidth || length > MaxSegmentBytes) return null;
        var contents = new byte[checked((int)length)];
        file.ReadExactly(contents);
        var seal = contents.AsSpan(contents.Length - SealWidth);
        var tail = seal[(SealStart.Length + TimestampWidth)..];
        // The byte before the seal must be a newline, so the record region always ends with a
        // terminated line; the seal time must lie between the opening tick and the cutoff.
        if (!contents.AsSpan().StartsWith(header) ||
            contents[^(SealWidth + 1)] != '\n' ||
            !seal.StartsWith("{\"sealedUtcTicks\":\""u8) ||
            !tail.StartsWith("\",\"sha256\":\""u8) ||
            !tail.EndsWith("\"}\n"u8) ||
            !TryTime(Encoding.ASCII.GetString(seal.Slice(SealStart.Length, TimestampWidth)), out var sealedTicks) ||
            sealedTicks < opened || sealedTicks > cutoff)
        {
            return null;
        }
        // Hashes everything except the 64 hex digits and the closing quote, brace and newline, the
        // same bytes Write hashed.
        var digest = SHA256.HashData(contents.AsSpan(0, contents.Length - DigestWidth - SealEnd.Length));
        // The stored digest is compared with uppercase hex, so a digest written in lowercase does
        // not verify.
        return tail.Slice(SealDigest.Length, DigestWidth).SequenceEqual(Encoding.ASCII.GetBytes(Convert.ToHexString(digest)))
            ? new VerifiedSegment(
                contents.AsMemory(header.Length, contents.Length - SealWidth - header.Length),
                sealedTicks,
                digest)
            : null;
    }

    private ReadAuditDirectory OpenDirectory() => ReadAuditDirectory.Open(options.Directory);

    /// <summary>
    /// Records is the slice between header and seal, still newline-terminated; Digest is the raw
    /// 32-byte hash.
    /// </summary>
    private readonly record struct VerifiedSegment(
        ReadOnlyMemory<byte> Records,
        long SealedAt,
        byte[] Digest);

    /// <summary>
    /// Holds an ordered, digest-pinned list of segments together with the identity of the directory
    /// they came from, so a later export can check it reads the same store and the same bytes.
    /// </summary>
    internal sealed class Snapshot
    {
        private readonly ReadAuditSegments owner;
        private readonly (uint Device, uint Inode, uint CreatedTicks) directoryIdentity;
        private readonly Selection[] segments;
        internal ReadAuditExportScope Scope { get; }

        private Snapshot(
            ReadAuditSegments owner,
            (uint Device, uint Inode, uint CreatedTicks) directoryIdentity,
            Selection[] segments,
            string selectionDigest)
        {
            this.owner = owner;
            this.directoryIdentity = directoryIdentity;
            this.segments = segments;
            Scope = new ReadAuditExportScope(
                "selected-sealed-read-audit-segments",
                segments.Length,
                selectionDigest);
        }

        internal static Snapshot Capture(
            ReadAuditSegments owner,
            IReadOnlyList<string> segmentNames,
            CancellationToken cancellation)
        {
            var names = segmentNames.ToArray();
            if (names.Length == 0)
                throw new InvalidDataException("A read audit snapshot requires explicit sealed segments.");
            // Ordinal order of these names is opening-time order, because the ticks are
            // zero-padded to 19 digits; segments opened at the same tick are ordered by GUID.
            Array.Sort(names, StringComparer.Ordinal);
            var selected = new Selection[names.Length];
            // Case-insensitive, so two names differing only in letter case count as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var selection = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var directory = owner.OpenDirectory();
            for (var index = 0; index < names.Length; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var name = names[index];
                if (name is null || !TryOpenTime(name, out var opened) || !seen.Add(name))
                    throw new InvalidDataException("Invalid or duplicate read audit segment selection.");
                // The cutoff passed is the maximum tick, so any validly sealed segment is accepted
                // regardless of retention.
                var verified = ReadSegment(directory, name, opened);
                // Every record is parsed without being written, so a snapshot can only be captured
                // from segments that Replay can parse.
                ReadRecords(verified, null, cancellation);
                selected[index] = new(name, opened, verified.Digest);
                // The selection digest is SHA-256 over the per-segment digests in sorted-name
                // order.
                selection.AppendData(verified.Digest);
            }
            return new Snapshot(owner, directory.Identity, selected, Convert.ToHexString(selection.GetHashAndReset()));
        }

        internal ReadAuditDirectory OpenSource(ReadAuditSegments store, ReadAuditDirectory destination)
        {
            if (!ReferenceEquals(owner, store))
                throw new InvalidDataException("Read audit snapshot belongs to a different store.");
            var source = store.OpenDirectory();
            try
            {
                // The source must have the identity captured at snapshot time, and the destination
                // must have a different identity.
                if (source.Identity == directoryIdentity && destination.Identity != directoryIdentity) return source;
                throw new InvalidDataException("Read audit export requires the original store and a separate output directory.");
            }
            catch
            {
                // The opened source is disposed before rethrowing; on success the caller owns it.
                source.Dispose();
                throw;
            }
        }

        internal void Replay(ReadAuditDirectory source, Action<byte[]>? write, CancellationToken cancellation)
        {
            foreach (var expected in segments)
            {
                cancellation.ThrowIfCancellationRequested();
                var verified = ReadSegment(source, expected.Name, expected.Opened);
                // A segment rewritten, even with a valid new seal, has a different digest and
                // aborts the replay.
                if (!verified.Digest.AsSpan().SequenceEqual(expected.Digest))
                    throw new InvalidDataException("A selected read audit segment changed.");
                ReadRecords(verified, write, cancellation);
            }
        }

        private static VerifiedSegment ReadSegment(ReadAuditDirectory source, string name, long opened)
        {
            using var stored = source.OpenSealedSegment(name);
            return ReadSeal(stored, name, opened, DateTimeOffset.MaxValue.UtcTicks) ??
                throw new InvalidDataException("Invalid read audit segment seal.");
        }

        private static void ReadRecords(VerifiedSegment segment, Action<byte[]>? write, CancellationToken cancellation)
        {
            var remaining = segment.Records.Span;
            var accepted = 0;
            while (!remaining.IsEmpty)
            {
                cancellation.ThrowIfCancellationRequested();
                var terminator = remaining.IndexOf((byte)'\n');
                // A terminator at 0 is an empty line and -1 is a missing newline; both are
                // rejected, as is a record count past BatchSize.
                if (terminator <= 0 || ++accepted > BatchSize)
                    throw new InvalidDataException("Invalid read audit segment records.");
                // Each record is converted with the segment's seal time passed along.
                var record = ReadAuditExportFormat.ReadRecord(remaining[..terminator], segment.SealedAt);
                write?.Invoke(record);
                remaining = remaining[(terminator + 1)..];
            }
        }

        private sealed record Selection(string Name, long Opened, byte[] Digest);
    }
}
