/*
 * Builds a bulk export job from a fully listed snapshot selection, maps each row onto a chosen
 * list of published fields, and hashes the whole selected input into a SHA-256 digest that becomes
 * the job's recorded input. A receipt lifecycle, used under one lock, records every state change.
 * Control forwards start, pause, resume and cancel requests; Advance validates rows in batches and
 * records row errors; Complete renders CSV, JSON Lines or XLSX once every row has been processed.
 * CaptureCheckpoint writes the lifecycle journal plus any artifact into a versioned byte image.
 * Reopen checks that image against an expected journal head, restores the lifecycle, repeats
 * preparation, revalidates every recorded batch and rebuilds the artifact or diagnostic. A job
 * exists only through Prepare or Reopen, and Advance and Complete act only while the lifecycle is
 * Running with a matching revision, checkpoint and live lease.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Accepts only an exactly reconciled row selection, validates declared
/// kinds and nullability before any rendering, and offers a collected,
/// bounded artifact.
/// </summary>
public sealed partial class BulkExportJob
{
    /// <summary>
    /// Row limit for a selection, checked together with the column and cell limits in
    /// FitsSelection.
    /// </summary>
    public const int MaxRows = 100_000;
    /// <summary>
    /// Upper bound for maxRows in Advance, and for the span of each advance batch replayed by
    /// MatchesAcceptedRows.
    /// </summary>
    public const int MaxRowsPerStep = 1_024;
    private const int MaxColumns = 256;
    /// <summary>
    /// Limits rows times columns: 100,000 rows by 10 columns is exactly 1,000,000 and fits, while
    /// 11 columns would be refused.
    /// </summary>
    private const int MaxCells = 1_000_000;
    /// <summary>
    /// Per-cell limit, applied both to header names and to every text cell.
    /// </summary>
    private const int MaxCellCharacters = 32_767;
    /// <summary>
    /// Running total of header and text-cell characters across the whole export: 8,388,608
    /// characters.
    /// </summary>
    private const int MaxCharacters = 8 * 1024 * 1024;
    /// <summary>
    /// Capacity given to the lifecycle when it is created and when it is restored, and the largest
    /// head Revision that Reopen accepts: 100,256.
    /// </summary>
    private const int TransitionCapacity = MaxRows + 256;
    /// <summary>
    /// Bound on the whole checkpoint image: header, journal and artifact bytes together.
    /// </summary>
    public const int MaxCheckpointBytes = 160 * 1024 * 1024;
    /// <summary>
    /// Enforced while the journal is serialized, by CheckpointJournalBuffer, and again on the
    /// journal length that Reopen reads from the header.
    /// </summary>
    private const int MaxJournalBytes = 64 * 1024 * 1024;
    /// <summary>
    /// The four version bytes followed by a four-byte big-endian journal length.
    /// </summary>
    private const int CheckpointHeaderSize = 8;
    private static ReadOnlySpan<byte> CheckpointVersion => "BEX1"u8;
    /// <summary>
    /// Used only for the input digest; the custom converter changes how strings with unpaired
    /// surrogates are written.
    /// </summary>
    private static readonly JsonSerializerOptions InputHashJson = new()
    {
        Converters = { new ExportInputStringConverter() },
    };
    /// <summary>
    /// Strict options for reading a journal back. Duplicate properties, missing required
    /// constructor parameters or unknown members raise JsonException, which Reopen turns into
    /// INVALID_EXPORT_JOURNAL.
    /// </summary>
    private static readonly JsonSerializerOptions CheckpointJson = new()
    {
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Writes well-formed strings as JSON strings, but writes any string holding an unpaired
    /// surrogate as an array of its UTF-16 code units, so the exact units reach the digest.
    /// </summary>
    private sealed class ExportInputStringConverter : JsonConverter<string>
    {
        /// <summary>
        /// These options only serialize hash input, so reading is never needed.
        /// </summary>
        public override string Read(
            ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) => throw new NotSupportedException();

        public override void Write(
            Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            // Starts at the first surrogate code unit. When there is none, IndexOfAnyInRange
            // returns -1, the loop body never runs, and the string is written normally.
            for (var offset = value.AsSpan().IndexOfAnyInRange('\uD800', '\uDFFF');
                 offset >= 0 && offset < value.Length; ++offset)
            {
                if (!char.IsSurrogate(value[offset]))
                    continue;
                if (char.IsSurrogatePair(value, offset))
                {
                    offset++;
                    continue;
                }

                writer.WriteStartArray();
                foreach (var unit in value)
                    writer.WriteNumberValue((int)unit);
                writer.WriteEndArray();
                return;
            }
            writer.WriteStringValue(value);
        }
    }

    private sealed class JournalLimitException : Exception;

    /// <summary>
    /// MemoryStream that checks cancellation before each write and throws JournalLimitException
    /// when the write would pass MaxJournalBytes; CaptureCheckpoint turns that exception into a
    /// limit diagnostic.
    /// </summary>
    private sealed class CheckpointJournalBuffer : MemoryStream
    {
        private readonly CancellationToken _cancellation;

        public CheckpointJournalBuffer(CancellationToken cancellation)
        {
            _cancellation = cancellation;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckLength(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            CheckLength(buffer.Length);
            base.Write(buffer);
        }

        private void CheckLength(int count)
        {
            _cancellation.ThrowIfCancellationRequested();
            // Written as a subtraction against the current Position, so the comparison cannot
            // overflow; it assumes writes happen at the end of the stream.
            if (count > MaxJournalBytes - Position)
                throw new JournalLimitException();
        }
    }

    private readonly JobReceiptLifecycle _lifecycle;
    private readonly TimeProvider _clock;
    private readonly BulkExportScope _scope;
    private readonly BulkExportFormat _format;
    private readonly ClassField[] _fields;
    /// <summary>
    /// One array per selected row, holding one slot per entry of _fields in the same order; a null
    /// slot means the snapshot row had no value under that field's name.
    /// </summary>
    private readonly LegacyValue?[][] _rows;
    /// <summary>
    /// Guards every lifecycle call and the _artifact, _publicationDiagnostic and _rendering fields.
    /// </summary>
    private readonly object _gate = new();
    private BulkExportArtifact? _artifact;
    private BulkExportDiagnostic? _publicationDiagnostic;
    /// <summary>
    /// Set while Complete renders outside the lock, so a second Complete that passes the same
    /// checks meanwhile gets InvalidTransition.
    /// </summary>
    private bool _rendering;

    private BulkExportJob(
        BulkExportScope scope, BulkExportFormat format, ClassField[] fields,
        LegacyValue?[][] rows, TimeProvider clock, JobReceiptLifecycle lifecycle)
    {
        _scope = scope;
        _format = format;
        _fields = fields;
        _rows = rows;
        _clock = clock;
        _lifecycle = lifecycle;
    }

    /// <summary>Rejects non-exact, ragged, or non-isolatable input first.</summary>
    public static BulkExportPreparation Prepare(
        Guid jobId, BulkExportScope pin, SavedFilterPublication? publication,
        ImmutableArray<int> attributeIds, BulkExportFormat format,
        BulkExportSnapshot? snapshot, TimeProvider? clock = null,
        CancellationToken cancellation = default) => PrepareInputs(
            jobId, pin, publication, attributeIds, format, snapshot,
            clock ?? TimeProvider.System, restored: null, cancellation);

    /// <summary>
    /// Shared by Prepare and Reopen. Checks run in a fixed order and return the first rejection as
    /// a code plus JSON pointer. When restored is given, the computed input is compared with it
    /// instead of starting a new lifecycle.
    /// </summary>
    private static BulkExportPreparation PrepareInputs(
        Guid jobId, BulkExportScope pin, SavedFilterPublication? publication,
        ImmutableArray<int> attributeIds, BulkExportFormat format,
        BulkExportSnapshot? snapshot, TimeProvider clock,
        JobReceiptLifecycle? restored, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (jobId == Guid.Empty || !Enum.IsDefined(format))
            return Reject("INVALID_EXPORT_REQUEST", "/");
        if (pin is null || pin.ClassId == 0 || pin.TotalRows < 0 ||
            !OpaqueQueryToken.IsValid(pin.ModelContext) ||
            !OpaqueQueryToken.IsValid(pin.ModelRevision) ||
            !OpaqueQueryToken.IsValid(pin.SnapshotRevision))
            return Reject("INVALID_SNAPSHOT_PIN", "/scope");
        if (snapshot?.Selection is not { } selection)
            return Reject("MISSING_SNAPSHOT", "/snapshot");
        // The snapshot must belong to the same scope as the pin and to the same snapshot revision.
        if (snapshot.Scope != pin || selection.SnapshotRevision != pin.SnapshotRevision)
            return Reject("SNAPSHOT_MISMATCH", "/snapshot/scope");
        // Only an exact, complete selection is accepted: no cursor to a further page, a row count
        // equal to TotalRows, and any reported total count equal to it too.
        if (selection.Rows is not { } selectedRows ||
            selection.NextCursor is not null ||
            selectedRows.Count != pin.TotalRows ||
            selection.TotalCount is { } selectedCount && selectedCount != pin.TotalRows)
            return Reject("INCOMPLETE_SNAPSHOT", "/snapshot/rows");
        if (attributeIds.IsDefaultOrEmpty)
            return Reject("INVALID_PROJECTION", "/attributeIds");
        // Row and column limits are checked before the distinct count and the field lookups, so
        // those never run on an oversized request.
        if (!FitsSelection(pin.TotalRows, attributeIds.Length))
            return Reject("EXPORT_LIMIT_EXCEEDED", "/snapshot");
        if (attributeIds.Distinct().Count() != attributeIds.Length)
            return Reject("INVALID_PROJECTION", "/attributeIds");
        if (publication?.Model is not { Classes: { } classes } ||
            publication.ModelContext != pin.ModelContext ||
            publication.Model.ModelRevision != pin.ModelRevision)
            return Reject("PUBLICATION_MISMATCH", "/publication");

        // Take(2) is enough to tell exactly one match from several; the list pattern accepts only
        // a single non-null class.
        var matches = classes.Where(item => item?.Id == pin.ClassId).Take(2).ToArray();
        if (matches is not [{ } model] || model.ModelRevision != pin.ModelRevision ||
            !NativeReadPayload.IsValidClass(model, pin.ClassId))
            return Reject("INVALID_PUBLISHED_CLASS", "/publication");
        // Attribute ids must be unique across the published fields; fields without an id are
        // skipped and cannot be projected.
        var identifiers = new Dictionary<int, ClassField>();
        foreach (var field in model.Fields)
        {
            if (field.AttributeId is not { } identifier) continue;
            if (!identifiers.TryAdd(identifier, field))
                return Reject("INVALID_PUBLISHED_CLASS", "/publication");
        }

        var outputFields = new ClassField[attributeIds.Length];
        // Maps each projected field name to its output column, so row values can be placed by key.
        var names = new Dictionary<string, int>(outputFields.Length, StringComparer.Ordinal);
        // Counts the header names here and every text cell in the row loop below.
        var totalCharacters = 0;
        for (var index = 0; index < outputFields.Length; ++index)
        {
            if (!identifiers.TryGetValue(attributeIds[index], out var field) ||
                field.Name.Length > MaxCellCharacters ||
                !OpaqueQueryToken.IsValid(field.Name, MaxCellCharacters))
                return Reject("INVALID_PROJECTED_FIELD", $"/attributeIds/{index}");
            outputFields[index] = field;
            names.Add(field.Name, index);
            // Header names count toward the same MaxCharacters total as text cells.
            totalCharacters += field.Name.Length;
        }

        // The digest is streamed: JSON goes through a CryptoStream into Stream.Null, so only the
        // hash is kept.
        using var sha256 = SHA256.Create();
        using var sink = new CryptoStream(
            Stream.Null, sha256, CryptoStreamMode.Write);
        // First hash record: scope, publication, projection, format and the reported total count,
        // each record ending in a newline.
        AppendHash(sink, new
        {
            Scope = pin,
            Publication = publication,
            AttributeIds = attributeIds,
            Format = format,
            selection.TotalCount,
        });

        var rows = new LegacyValue?[selectedRows.Count][];
        for (var rowIndex = 0; rowIndex < rows.Length; ++rowIndex)
        {
            cancellation.ThrowIfCancellationRequested();
            // Each row must carry plain values; rows with a group count or aggregates are refused.
            if (selectedRows[rowIndex] is not
                { Values: { } values, GroupCount: null, Aggregates: null })
                return Reject("INVALID_SNAPSHOT_ROW", $"/snapshot/rows/{rowIndex}");
            var output = new LegacyValue?[outputFields.Length];
            foreach (var (key, value) in values)
            {
                // Keys that are not projected names are left out of the output, yet the hash
                // record below still includes every value of the row.
                if (key is null || !names.TryGetValue(key, out var fieldIndex)) continue;
                // A second value for a column already filled makes the row ambiguous and stops
                // preparation.
                if (output[fieldIndex] is not null)
                    return Reject("AMBIGUOUS_PROJECTED_VALUE", CellPointer(rowIndex, fieldIndex));
                // Only values that yield text are counted against the cell and total character
                // budgets.
                if (value.GetString() is { } text)
                {
                    var textCode = CountText(text, ref totalCharacters);
                    if (textCode != null)
                        return Reject(textCode, CellPointer(rowIndex, fieldIndex));
                }
                output[fieldIndex] = value;
            }
            rows[rowIndex] = output;
            // Per-row hash record: the row Id and all its values sorted by key with ordinal
            // comparison, so the order of values in the source does not change the digest.
            AppendHash(sink, new
            {
                selectedRows[rowIndex].Id,
                Values = values.OrderBy(pair => pair.Key, StringComparer.Ordinal),
            });
        }
        cancellation.ThrowIfCancellationRequested();
        // Finalizes the hash so that sha256.Hash is available.
        sink.FlushFinalBlock();
        var input = new JobInput(
            pin.ModelContext, pin.SnapshotRevision,
            Convert.ToHexStringLower(sha256.Hash!), pin.TotalRows);

        // Reopen path: the recomputed input must equal the one in the restored receipt, otherwise
        // the checkpoint belongs to other data.
        if (restored is not null)
        {
            // Replaying captured bytes must reproduce the same selected input.
            if (restored.Read()?.Input != input)
                return Reject("EXPORT_INPUT_MISMATCH", "/checkpoint/input");
            return new(new(pin, format, outputFields, rows, clock, restored), null);
        }

        // New lifecycle whose first change uses revision 0 and the key "prepare". The inputs are
        // already validated, so if that change is not applied, an exception is thrown instead of
        // returning a rejection.
        var lifecycle = new JobReceiptLifecycle(jobId, TransitionCapacity);
        var initial = lifecycle.Apply(
            new(jobId, 0, "prepare", new JobAction.Enqueue(input)),
            clock.GetUtcNow().ToUniversalTime());
        if (initial.Status != JobChangeStatus.Applied)
            throw new InvalidOperationException("The validated export input could not be recorded.");
        return new(new(pin, format, outputFields, rows, clock, lifecycle), null);
    }

    /// <summary>
    /// rowCount is a long, so the product is computed in long. For example, 1,000 rows by 256
    /// columns gives 256,000 cells, which fits.
    /// </summary>
    internal static bool FitsSelection(long rowCount, int columnCount) =>
        rowCount is >= 0 and <= MaxRows && columnCount is > 0 and <= MaxColumns &&
            rowCount * columnCount <= MaxCells;

    /// <summary>
    /// Adds the text length to the running total only when the text is accepted, and returns a
    /// rejection code or null. With 8,388,000 characters already counted, a 700-character text
    /// exceeds the 608 left and returns EXPORT_LIMIT_EXCEEDED.
    /// </summary>
    internal static string? CountText(string text, ref int characters)
    {
        if (text.Length > MaxCellCharacters || text.Length > MaxCharacters - characters)
            return "EXPORT_LIMIT_EXCEEDED";
        if (!OpaqueQueryToken.IsValid(text, MaxCellCharacters, true))
            return "INVALID_PROJECTED_TEXT";
        characters += text.Length;
        return null;
    }

    public (JobReceipt Receipt, BulkExportArtifact? Artifact, BulkExportDiagnostic? PublicationDiagnostic)
        Read()
    {
        // Receipt, artifact and diagnostic are read together under the lock, so they describe the
        // same moment.
        lock (_gate) return (_lifecycle.Read(), _artifact, _publicationDiagnostic);
    }

    public JobChangeResult Control(JobChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Only the four control actions are accepted here; advance, finish and enqueue go through
        // their own methods.
        if (change.Action is not (
                JobAction.Start or JobAction.Pause or
                JobAction.Resume or JobAction.Cancel) ||
            !OpaqueQueryToken.IsValid(change.IdempotencyKey))
            return new(JobChangeStatus.InvalidRequest, null);
        // The "control/" prefix keeps caller keys apart from the internal "prepare", "advance/n"
        // and "complete/n" keys, and MatchesAcceptedRows depends on that prefix when replaying.
        lock (_gate)
            return _lifecycle.Apply(change with
            {
                IdempotencyKey = "control/" + change.IdempotencyKey,
            }, Now());
    }

    public BulkExportUpdate Advance(
        long revision, JobCheckpoint checkpoint, long fence, int maxRows,
        CancellationToken cancellation = default)
    {
        // Batch size must be between 1 and MaxRowsPerStep.
        if (maxRows is < 1 or > MaxRowsPerStep)
            return new(JobChangeStatus.InvalidRequest, null, null);
        lock (_gate)
        {
            cancellation.ThrowIfCancellationRequested();
            var current = _lifecycle.Read();
            if (Check(current, revision, checkpoint, fence) is { } rejected)
                return new(rejected, null, null);
            // No further advancing once any row error is recorded or all rows are processed.
            if (!current.RowErrors.IsEmpty || current.ProcessedRows == _rows.Length)
                return new(JobChangeStatus.InvalidTransition, null, null);

            // The batch starts at ProcessedRows. With 2,500 rows, 2,048 processed and maxRows
            // 1,024, through becomes 2,500 and this batch covers 452 rows.
            var from = (int)current.ProcessedRows;
            var through = Math.Min(from + maxRows, _rows.Length);
            var errors = ValidateRows(from, through, cancellation);
            // The target checkpoint encodes job id, input digest and position; replay recomputes
            // it to check recorded batches.
            var target = CheckpointAt(current, through);
            // ValidateRow gives at most one error per row, so the count is the number of rows in
            // the batch that passed.
            var outcome = new JobBatchOutcome(
                Guid.NewGuid(), checkpoint, target, through - from - errors.Count, errors);
            cancellation.ThrowIfCancellationRequested();
            // Recorded under the key "advance/<revision>" of the receipt that was read.
            var applied = Apply(current, "advance", new JobAction.Advance(fence, outcome));
            return new(applied.Status, applied.Receipt, null);
        }
    }

    private ImmutableList<JobRowError> ValidateRows(
        int from, int through, CancellationToken cancellation)
    {
        // Errors are collected in ascending row order; replay compares them with a recorded list
        // element by element.
        var rowErrors = ImmutableList.CreateBuilder<JobRowError>();
        for (var index = from; index < through; ++index)
        {
            cancellation.ThrowIfCancellationRequested();
            var error = ValidateRow(index);
            if (error is not null) rowErrors.Add(error);
        }
        return rowErrors.ToImmutable();
    }

    public BulkExportUpdate Complete(
        long revision, JobCheckpoint checkpoint, long fence,
        CancellationToken cancellation = default)
    {
        // Complete checks under the lock, renders outside it, then takes the lock again to record
        // the result.
        JobReceipt current;
        lock (_gate)
        {
            cancellation.ThrowIfCancellationRequested();
            current = _lifecycle.Read();
            if (Check(current, revision, checkpoint, fence) is { } rejected)
                return new(rejected, null, null);
            // When row errors were recorded, the job is finished with a diagnostic and nothing is
            // rendered.
            if (!current.RowErrors.IsEmpty)
                return Finish(current, fence, null,
                    new("EXPORT_ROW_ERRORS", "/snapshot/rows", null));
            if (_rendering || current.ProcessedRows != _rows.Length)
                return new(JobChangeStatus.InvalidTransition, null, null);
            _rendering = true;
        }

        try
        {
            // Rendering runs without holding the lock, so Read and Control are not blocked for its
            // whole length.
            var (bytes, diagnostic) = Render(cancellation);
            cancellation.ThrowIfCancellationRequested();
            BulkExportArtifact? artifact = null;
            if (bytes is not null)
            {
                // Artifact id is the job id in "N" form (32 hex digits), plus byte length and
                // SHA-256; RestorePublication checks the same three values.
                var metadata = new JobResultMetadata(
                    current.JobId.ToString("N"), bytes.LongLength,
                    Convert.ToHexStringLower(SHA256.HashData(bytes)));
                artifact = new(_scope, _format, MediaType(_format), metadata,
                    ImmutableArray.CreateRange(bytes));
            }
            lock (_gate)
            {
                cancellation.ThrowIfCancellationRequested();
                // Finish uses the receipt read before rendering, so its operation key and expected
                // revision come from that read.
                return Finish(current, fence, artifact, diagnostic);
            }
        }
        finally
        {
            // Cleared even when rendering or finishing throws, so a later Complete can try again.
            lock (_gate) _rendering = false;
        }
    }

    private BulkExportUpdate Finish(
        JobReceipt receipt, long fence, BulkExportArtifact? artifact,
        BulkExportDiagnostic? diagnostic)
    {
        // Records the terminal action; the artifact and diagnostic are stored only when the
        // lifecycle applies it.
        var applied = Apply(receipt, "complete", new JobAction.Finish(
            fence, receipt.Checkpoint, artifact?.Metadata, diagnostic?.Code));
        if (applied.Status != JobChangeStatus.Applied)
            return new(applied.Status, null, null);
        _artifact = artifact;
        _publicationDiagnostic = diagnostic;
        return new(applied.Status, applied.Receipt, _publicationDiagnostic);
    }

    private JobChangeStatus? Check(
        JobReceipt receipt, long revision, JobCheckpoint checkpoint, long fence)
    {
        // Checks run in order: revision, Running state, checkpoint, then lease fence and expiry. A
        // lease is already lost at the exact ExpiresAtUtc instant.
        if (revision != receipt.Revision) return JobChangeStatus.StaleRevision;
        if (receipt.State != JobState.Running) return JobChangeStatus.InvalidTransition;
        if (checkpoint != receipt.Checkpoint) return JobChangeStatus.CheckpointMismatch;
        var lease = receipt.Lease;
        return lease is null || lease.Fence != fence || Now() >= lease.ExpiresAtUtc
            ? JobChangeStatus.LeaseLost : null;
    }

    private JobChangeResult Apply(JobReceipt receipt, string operation, JobAction action)
    {
        // Key made from the operation and receipt revision, for example "advance/7".
        var key = OperationKey(operation, receipt.Revision);
        return _lifecycle.Apply(
            new JobChange(receipt.JobId, receipt.Revision, key, action), Now());
    }

    private static string OperationKey(string operation, long revision) =>
        operation + "/" + revision.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// For position 1,024 the token is "&lt;jobId N form&gt;/&lt;input sha256&gt;/1024".
    /// </summary>
    private static JobCheckpoint CheckpointAt(JobReceipt receipt, long position) =>
        new(position, $"{receipt.JobId:N}/{receipt.Input.Sha256}/" +
            position.ToString(CultureInfo.InvariantCulture));

    private DateTimeOffset Now() => _clock.GetUtcNow().ToUniversalTime();

    /// <summary>
    /// Preparation rejections carry no job, only a diagnostic.
    /// </summary>
    private static BulkExportPreparation Reject(string code, string pointer) =>
        new(null, new(code, pointer, null));

    private static void AppendHash<T>(Stream stream, T value)
    {
        // Each hashed value is a separate JSON document followed by a newline.
        JsonSerializer.Serialize(stream, value, InputHashJson);
        stream.WriteByte((byte)'\n');
    }

    internal static string CellPointer(int index, int column) =>
        $"/snapshot/rows/{index}/cells/{column}";

    /// <summary>Captures ordered journal entries and verifies the immutable budgets.</summary>
    public BulkExportCheckpointCapture CaptureCheckpoint(
        CancellationToken cancellation = default)
    {
        ImmutableList<JobJournalEntry> entries;
        BulkExportArtifact? artifact;
        // Journal entries and artifact are taken together under the lock; serializing happens
        // outside it.
        lock (_gate)
        {
            cancellation.ThrowIfCancellationRequested();
            entries = _lifecycle.CaptureEntries();
            artifact = _artifact;
        }
        using var buffer = new CheckpointJournalBuffer(cancellation);
        try
        {
            // Any pause reason longer than the journal limit is refused before serialization
            // starts.
            if (entries.Any(entry => entry.Change.Action is JobAction.Pause { Reason: { } reason } &&
                    reason.Length > MaxJournalBytes))
                return CheckpointLimit();
            // Default serializer options; any write that would pass the limit throws
            // JournalLimitException.
            JsonSerializer.Serialize(buffer, entries);
        }
        catch (JournalLimitException)
        {
            return CheckpointLimit();
        }
        // GetBuffer avoids a copy, and the slice drops unused capacity beyond Length.
        var journal = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
        var artifactBytes = artifact is null
            ? ReadOnlySpan<byte>.Empty : artifact.Content.AsSpan();
        // Subtraction form keeps the size check free of overflow.
        if (artifactBytes.Length > MaxCheckpointBytes - CheckpointHeaderSize - journal.Length)
            return CheckpointLimit();

        // Layout: version tag, big-endian journal length, journal bytes, then artifact bytes (none
        // when there is no artifact).
        var checkpoint = new byte[CheckpointHeaderSize + journal.Length +
            artifactBytes.Length];
        CheckpointVersion.CopyTo(checkpoint);
        BinaryPrimitives.WriteInt32BigEndian(
            checkpoint.AsSpan(CheckpointVersion.Length), journal.Length);
        journal.CopyTo(checkpoint.AsSpan(CheckpointHeaderSize));
        artifactBytes.CopyTo(
            checkpoint.AsSpan(CheckpointHeaderSize + journal.Length));
        // Head holds the first entry's job id, the entry count and the journal hash; Reopen
        // expects it as expectedHead.
        var head = new JobJournalHead(
            entries[0].Change.JobId, entries.Count,
            Convert.ToHexStringLower(SHA256.HashData(journal)));
        cancellation.ThrowIfCancellationRequested();
        return new(head, checkpoint, null);
    }

    /// <summary>Reopens a checkpoint only after its exact bytes match an authoritative head.</summary>
    public static BulkExportPreparation Reopen(
        Guid jobId, JobJournalHead expectedHead, ReadOnlySpan<byte> checkpoint,
        BulkExportScope pin, SavedFilterPublication? publication,
        ImmutableArray<int> attributeIds, BulkExportFormat format,
        BulkExportSnapshot? snapshot, TimeProvider? clock = null,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Head must have a revision in 1..100,256 and a 64-character lowercase hex digest.
        if (expectedHead is not { Revision: > 0 and <= TransitionCapacity,
                Sha256.Length: 64 } || expectedHead.JobId == Guid.Empty ||
            expectedHead.Sha256.Any(e => e is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            return Reject("INVALID_EXPORT_HEAD", "/checkpoint/head");
        if (jobId != expectedHead.JobId)
            return Reject("EXPORT_JOB_MISMATCH", "/checkpoint/head/jobId");
        if (checkpoint.Length > MaxCheckpointBytes)
            return Reject("EXPORT_CHECKPOINT_LIMIT_EXCEEDED", "/checkpoint");
        // At least one byte must follow the header, and the image must begin with the version tag.
        if (checkpoint.Length <= CheckpointHeaderSize ||
            !checkpoint[..CheckpointVersion.Length].SequenceEqual(CheckpointVersion))
            return Reject("INVALID_EXPORT_CHECKPOINT", "/checkpoint");
        // Journal length is taken from bytes 4 to 7.
        var journalLength = BinaryPrimitives.ReadInt32BigEndian(
            checkpoint[CheckpointVersion.Length..]);
        // Declared length must be positive, within the journal limit and fit inside the image.
        if (journalLength is <= 0 or > MaxJournalBytes ||
            journalLength > checkpoint.Length - CheckpointHeaderSize)
            return Reject("INVALID_EXPORT_CHECKPOINT", "/checkpoint");
        var journal = checkpoint.Slice(CheckpointHeaderSize, journalLength);
        // Hash is compared before any parsing, so only journal bytes matching the head are
        // deserialized.
        if (Convert.ToHexStringLower(SHA256.HashData(journal)) != expectedHead.Sha256)
            return Reject("EXPORT_JOURNAL_MISMATCH", "/checkpoint/journal");

        ImmutableList<JobJournalEntry> entries;
        JobReceiptLifecycle restored;
        try
        {
            entries = JsonSerializer.Deserialize<
                ImmutableList<JobJournalEntry>>(journal, CheckpointJson)!;
            if (entries is null)
                return Reject("INVALID_EXPORT_JOURNAL", "/checkpoint/journal");
            restored = JobReceiptLifecycle.Restore(
                expectedHead, entries, TransitionCapacity);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return Reject("INVALID_EXPORT_JOURNAL", "/checkpoint/journal");
        }

        // Rebuild and compare every private input, row, and cell budget.
        var preparation = PrepareInputs(jobId, pin, publication, attributeIds,
            format, snapshot, clock ?? TimeProvider.System, restored, cancellation);
        // Preparation failures, including an input mismatch, are returned as they are.
        var job = preparation.Job;
        if (job is null) return preparation;

        var receipt = restored.Read();
        // Every recorded batch must match a fresh validation of the same rows.
        if (!job.MatchesAcceptedRows(receipt, entries, cancellation))
            return Reject("INVALID_EXPORT_JOURNAL", "/checkpoint/journal");

        // The image must match its authoritative journal result as well as its plan.
        if (!job.RestorePublication(
            receipt, checkpoint[(CheckpointHeaderSize + journalLength)..],
            cancellation))
            return Reject("INVALID_EXPORT_RESULT", "/checkpoint/result");
        // Reaching here means the journal, rows and result bytes all agree.
        cancellation.ThrowIfCancellationRequested();
        return preparation;
    }

    /// <summary>
    /// Accepts a journal only if every entry has one of the shapes this class writes, with matching
    /// idempotency keys.
    /// </summary>
    private bool MatchesAcceptedRows(
        JobReceipt receipt, ImmutableList<JobJournalEntry> entries,
        CancellationToken cancellation)
    {
        var rowErrorsRecorded = false;
        foreach (var entry in entries)
        {
            cancellation.ThrowIfCancellationRequested();
            var change = entry.Change;
            switch (change.Action)
            {
                // The initial entry written by PrepareInputs.
                case JobAction.Enqueue when change.IdempotencyKey == "prepare":
                    break;
                case JobAction.Advance { } advance
                    when change.IdempotencyKey == OperationKey(
                        "advance", change.ExpectedRevision):
                {
                    var from = advance.Outcome.From.Position;
                    var through = advance.Outcome.Through.Position;
                    // A batch is refused if it follows a batch with errors, spans more than
                    // MaxRowsPerStep rows, ends at a checkpoint other than the recomputed one, or
                    // records errors that differ from revalidation.
                    if (rowErrorsRecorded || through - from > MaxRowsPerStep ||
                        advance.Outcome.Through != CheckpointAt(receipt, through) ||
                        !advance.Outcome.RowErrors.SequenceEqual(
                            ValidateRows((int)from, (int)through,
                                cancellation)))
                        return false;
                    // After a batch with errors, only non-advance entries may follow.
                    rowErrorsRecorded = !advance.Outcome.RowErrors.IsEmpty;
                    break;
                }
                // Result bytes are checked separately by RestorePublication.
                case JobAction.Finish
                    when change.IdempotencyKey == OperationKey(
                        "complete", change.ExpectedRevision):
                    break;
                // Control entries must keep the prefix added by Control and a valid key after it.
                case JobAction.Start or JobAction.Pause or JobAction.Resume
                        or JobAction.Cancel
                    when change.IdempotencyKey.StartsWith(
                            "control/", StringComparison.Ordinal) &&
                        OpaqueQueryToken.IsValid(change.IdempotencyKey[
                            "control/".Length..]):
                    break;
                // Any other action or key makes the whole journal invalid.
                default:
                    return false;
            }
        }
        return true;
    }

    /// <summary>Reconstructs a terminal artifact or publication diagnostic.</summary>
    private bool RestorePublication(
        JobReceipt receipt, ReadOnlySpan<byte> bytes,
        CancellationToken cancellation)
    {
        // A succeeded job needs trailing bytes matching the recorded id, length and hash; those
        // bytes become the artifact.
        if (receipt.State == JobState.Succeeded)
        {
            if (receipt.Result is not
                { ArtifactId: { } artifactId, ByteLength: var length, Sha256: { } sha256 } ||
                artifactId != receipt.JobId.ToString("N") ||
                length != bytes.Length ||
                sha256 != Convert.ToHexStringLower(SHA256.HashData(bytes)))
                return false;
            _artifact = new(_scope, _format, MediaType(_format), receipt.Result,
                ImmutableArray.Create(bytes));
            return true;
        }
        // Any other state must have no trailing bytes and no result.
        if (!bytes.IsEmpty || receipt.Result != null)
            return false;
        // States other than Failed, Canceled or Succeeded have nothing to rebuild.
        if (receipt.State is not (JobState.Failed or JobState.Canceled))
            return true;
        // Rebuilds the diagnostic: row errors give EXPORT_ROW_ERRORS, and a recorded XLSX
        // rejection is reproduced by rendering again.
        if (!receipt.RowErrors.IsEmpty)
            _publicationDiagnostic = new(
                "EXPORT_ROW_ERRORS", "/snapshot/rows", null);
        else if (_format == BulkExportFormat.Xlsx &&
            receipt.ProcessedRows == _rows.Length &&
            receipt.FailureCode == "XLSX_EXPORT_REJECTED")
            (_, _publicationDiagnostic) = Render(cancellation);
        // A failed receipt is accepted only when the rebuilt diagnostic has the recorded failure
        // code. A cancelled receipt without a rebuilt diagnostic is a plain cancellation.
        return _publicationDiagnostic is null
            ? receipt.State == JobState.Canceled
            : _publicationDiagnostic.Code == receipt.FailureCode;
    }

    /// <summary>
    /// Checkpoint capture failure with no head or bytes.
    /// </summary>
    private static BulkExportCheckpointCapture CheckpointLimit() => new(
        null, null, new("EXPORT_CHECKPOINT_LIMIT_EXCEEDED", "/checkpoint", null));

    private JobRowError? ValidateRow(int index)
    {
        // The first failing column decides the error: missing value, null in a non-nullable field,
        // wrong value for the field, then XLSX exactness.
        var row = _rows[index];
        for (var column = 0; column < row.Length; ++column)
        {
            var field = _fields[column];
            string? code;
            if (row[column] is not { } value)
                code = "MISSING_PROJECTED_VALUE";
            else if (value.IsNull && !field.Nullable)
                code = "NULL_NOT_ALLOWED";
            else if (!value.IsNull && !ExchangeFieldProjection.MatchesField(field, value))
                code = "INVALID_PROJECTED_VALUE";
            else
            {
                if (_format == BulkExportFormat.Xlsx &&
                    XlsxExport.CheckExactValue(field, value) is { } issue)
                    code = "XLSX_" + issue;
                else
                    code = null;
            }
            if (code is not null)
                return new(index + 1, code, CellPointer(index, column), false);
        }
        return null;
    }

    private (byte[]? Bytes, BulkExportDiagnostic? Diagnostic) Render(
        CancellationToken cancellation)
    {
        // XLSX failures become an XLSX_EXPORT_REJECTED diagnostic carrying the sheet's own
        // diagnostic; the other formats always return bytes.
        if (_format == BulkExportFormat.Xlsx)
        {
            // Columns follow _fields order, matching the slot order of each row.
            var columns = _fields.Select(field => new XlsxExport.BoundSheetColumn(
                field.Name, field.Type, field.Nullable, field.AttributeId)).ToArray();
            var sheet = XlsxExport.WriteBoundSheet(
                "Data", columns, Rows(cancellation), null, null, true);
            return sheet is { Diagnostic: null, Xlsx: { } xlsx }
                ? (xlsx, null)
                : (null, new("XLSX_EXPORT_REJECTED", "/snapshot",
                    sheet?.Diagnostic));
        }
        using var destination = new MemoryStream();
        if (_format == BulkExportFormat.Jsonl)
            WriteJsonLines(destination, cancellation);
        else
            WriteCsv(destination, cancellation);
        return (destination.ToArray(), null);
    }

    /// <summary>
    /// Checks cancellation before each row is handed out.
    /// </summary>
    private IEnumerable<LegacyValue?[]> Rows(CancellationToken cancellation)
    {
        foreach (var row in _rows)
        {
            cancellation.ThrowIfCancellationRequested();
            yield return row;
        }
    }

    /// <summary>
    /// Writes one JSON object per row on its own line. By the time rendering runs, validation has
    /// flagged any empty slot, so GetValueOrDefault only unwraps.
    /// </summary>
    private void WriteJsonLines(Stream destination, CancellationToken cancellation)
    {
        using var writer = new Utf8JsonWriter(destination);
        foreach (var row in Rows(cancellation))
        {
            writer.WriteStartObject();
            for (var index = 0; index < _fields.Length; ++index)
            {
                writer.WritePropertyName(_fields[index].Name);
                JsonSerializer.Serialize(writer, row[index].GetValueOrDefault());
            }
            writer.WriteEndObject();
            // Flush, newline, then Reset, so each object sits on its own line and the writer can
            // be reused without adding a separator.
            writer.Flush();
            destination.WriteByte((byte)'\n');
            writer.Reset(destination);
        }
    }

    private void WriteCsv(Stream destination, CancellationToken cancellation)
    {
        // UTF-8 without a byte order mark that throws on invalid text, with CRLF line endings;
        // leaveOpen keeps the destination open for Render.
        using var writer = new StreamWriter(
            destination, new UTF8Encoding(false, true), 4096, leaveOpen: true)
        { NewLine = "\r\n" };
        for (var index = 0; index < _fields.Length; ++index)
        {
            if (index != 0) writer.Write(',');
            // Header names are always quoted.
            WriteQuoted(writer, _fields[index].Name);
        }
        writer.WriteLine();
        foreach (var row in Rows(cancellation))
        {
            for (var index = 0; index < _fields.Length; ++index)
            {
                if (index != 0) writer.Write(',');
                var value = row[index].GetValueOrDefault();
                if (value.GetString() is { } text)
                {
                    // Decimal text is written unquoted, other text quoted, integers in invariant
                    // form and booleans in lower case; any other value leaves the cell empty.
                    if (_fields[index].Type == LegacyFieldType.Decimal)
                        writer.Write(text);
                    else
                        WriteQuoted(writer, text);
                }
                else if (value.GetInteger() is { } integer)
                    writer.Write(integer.ToString(CultureInfo.InvariantCulture));
                else if (value.GetBoolean() is { } boolean)
                    writer.Write(boolean ? "true" : "false");
            }
            writer.WriteLine();
        }
    }

    private static void WriteQuoted(TextWriter writer, string text)
    {
        writer.Write('"');
        // Quotes are doubled, so a"b is written as "a""b".
        writer.Write(text.Replace("\"", "\"\"", StringComparison.Ordinal));
        writer.Write('"');
    }

    /// <summary>
    /// Formats outside these three throw.
    /// </summary>
    private static string MediaType(BulkExportFormat format) => format switch
    {
        BulkExportFormat.Jsonl => "application/x-ndjson",
        BulkExportFormat.Csv => "text/csv; charset=utf-8",
        BulkExportFormat.Xlsx =>
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };
}
