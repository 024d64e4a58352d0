/*
 * Validates an uploaded CSV, JSON Lines or XLSX source against a pinned model, mapping and SHA-256
 * digest, then hands out its rows page by page, each either prepared (typed cells) or rejected
 * (diagnostics). Open checks the pin and digest, binds mapped columns to published fields, and
 * indexes the source into a SourceRows whose Read delegate converts one row on demand. The
 * constructor hashes pin, worksheet selection, columns and row count into scopeHash, which seeds
 * every continuation token checked by IsCheckpoint and Advance. CaptureCompletion re-reads every
 * row to verify a contiguous run of pages and digests them into CompletedEvidence. PinCorrections
 * and Revalidate then re-read a correction file covering previously rejected rows and merge the
 * outcomes into that evidence.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed class BulkImportPreflight
{
    /// <summary>
    /// MaxSourceBytes (32 MiB) is checked before any hashing or decoding in Open, PinCorrections
    /// and Revalidate. MaxRows caps indexed rows through CheckCoverage and caps correction
    /// reference counts. MaxRowsPerPage caps both Advance's maxRows and the rows one page may claim
    /// in CaptureCompletion.
    /// </summary>
    public const int MaxSourceBytes = 32 * 1024 * 1024;
    public const int MaxRows = 100_000;
    public const int MaxRowsPerPage = 1_024;
    /// <summary>
    /// MaxColumns caps mapped columns, cells per CSV record and properties per JSON row. MaxCells
    /// caps rows times columns. MaxCellCharacters caps names and text values, and
    /// MaxRecordCharacters caps one CSV record or JSON line.
    /// </summary>
    const int MaxColumns = 256;
    const int MaxCells = 250_000;
    const int MaxCellCharacters = 32_767;
    const int MaxRecordCharacters = 1_048_576;
    /// <summary>
    /// The second constructor argument makes invalid byte sequences throw DecoderFallbackException
    /// instead of being replaced, which DecodeText turns into INVALID_UTF8.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// All four fields are set once by the constructor. scopeHash is derived from the pin, workbook
    /// request, bound columns and row count, so it changes whenever any of these change.
    /// </summary>
    readonly SourceRows source; readonly string scopeHash; readonly BulkImportMapping mapping; readonly BoundColumn[] columns;

    /// <summary>Captures completion authority over a contiguous sequence of caller-supplied pages.</summary>
    public CompletedEvidence? CaptureCompletion(
        ImmutableArray<BulkImportPage> pages,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Any mismatch yields null rather than an exception. Each page must advance at least one
        // row, so there can be no more pages than rows. The Math.Max lets an empty source be
        // completed with a single page.
        if (pages.IsDefaultOrEmpty || pages.Length > Math.Max(source.Count, 1)) return null;
        var acceptedRows = ImmutableArray.CreateBuilder<BulkImportPreparedRow>();
        var rejectedRows = ImmutableArray.CreateBuilder<BulkImportRejectedRow>();
        int completed = 0;
        foreach (var page in pages)
        {
            cancellation.ThrowIfCancellationRequested();
            if (page is null || page.Rows.IsDefault || page.RejectedRows.IsDefault ||
                page.Checkpoint is not { } checkpoint || !IsCheckpoint(checkpoint)) return null;
            // through is the number of rows covered once this page is done, and step is how many
            // rows this page claims. Example: completed 0, through 3, two accepted rows:
            // RejectedRows.Length must be 1 and checkpoint.PreparedRows must be 2. Step 0 passes
            // only for an empty source.
            int through = (int)checkpoint.Progress.Position;
            int step = through - completed;
            if (step < 0 || (step == 0 && source.Count != 0) || step > MaxRowsPerPage ||
                page.Rows.Length > step || page.RejectedRows.Length != step - page.Rows.Length ||
                checkpoint.PreparedRows != acceptedRows.Count + page.Rows.Length ||
                page.Status != Status(through, checkpoint.PreparedRows)) return null;

            // Each offset in the page's range is matched in order. It takes the next supplied
            // accepted row if that row's Position equals offset + 1, and otherwise the next
            // supplied rejection. Both lists must therefore be in ascending position order.
            int acceptedInPage = 0, rejectedInPage = 0;
            for (int offset = completed; offset < through; offset++)
            {
                int coordinate = source.Coordinate(offset);
                var actual = source.Read(offset);
                if (acceptedInPage < page.Rows.Length)
                {
                    var supplied = page.Rows[acceptedInPage];
                    if (supplied is not null && supplied.Position == offset + 1)
                    {
                        // An accepted row must carry the source coordinate and one cell per bound
                        // column, in the same attribute order as columns. The fresh read must have
                        // no diagnostics, and its cells must be sequence-equal to the supplied
                        // ones.
                        if (supplied.SourceRow != coordinate || supplied.Cells.IsDefault ||
                            supplied.Cells.Length != columns.Length ||
                            supplied.Cells.Where((cell, slot) =>
                                cell?.AttributeId != columns[slot].Field.AttributeId).Any() ||
                            !actual.Diagnostics.IsEmpty || !supplied.Cells.SequenceEqual(actual.Cells)) return null;
                        acceptedRows.Add(supplied);
                        acceptedInPage++;
                        continue;
                    }
                }
                // An offset not claimed by an accepted row consumes the next rejection. Running
                // out of rejections means the page's split does not cover its range.
                if (rejectedInPage >= page.RejectedRows.Length) return null;
                var suppliedRejection = page.RejectedRows[rejectedInPage];
                int oneBasedPosition = offset + 1;
                // A rejection must repeat the fresh read's diagnostics exactly, each tagged with
                // this coordinate. Its Error must equal the one RejectedRow builds from the same
                // position and diagnostics.
                if (suppliedRejection is null ||
                    suppliedRejection.SourceRow != coordinate ||
                    suppliedRejection.Error?.RowNumber != oneBasedPosition ||
                    suppliedRejection.Diagnostics.IsDefaultOrEmpty ||
                    suppliedRejection.Diagnostics.Any(issue => issue is null || issue.SourceRow != coordinate) ||
                    !suppliedRejection.Diagnostics.SequenceEqual(actual.Diagnostics) ||
                    suppliedRejection.Error != RejectedRow(
                        oneBasedPosition,
                        new(coordinate, ImmutableArray<BulkImportCell>.Empty, suppliedRejection.Diagnostics)
                    ).Error) return null;
                rejectedRows.Add(suppliedRejection);
                rejectedInPage++;
            }
            // The next page must begin exactly where this one ended, so the pages form a
            // contiguous run.
            completed = through;
        }
        // Pages that stop short of the last source row give no evidence.
        if (completed != source.Count) return null;
        var preparedRows = acceptedRows.ToImmutable();
        var rejected = rejectedRows.ToImmutable();
        // The evidence digest is SHA-256 over the JSON of the version, scopeHash and both row
        // lists. It is streamed through a CryptoStream into Stream.Null, so the JSON is hashed
        // without being kept.
        using var digest = SHA256.Create();
        using var sink = new CryptoStream(Stream.Null, digest, CryptoStreamMode.Write);
        JsonSerializer.Serialize(
            sink,
            new { EvidenceVersion = 1, scopeHash, Rows = preparedRows, RejectedRows = rejected }
        );
        // FlushFinalBlock completes the hash, so digest.Hash is populated before it is read below.
        sink.FlushFinalBlock();
        cancellation.ThrowIfCancellationRequested();
        // completed equals source.Count here, so Status returns a terminal value: Empty,
        // NoValidRows, Ready or Partial.
        return new CompletedEvidence(
            Pin,
            scopeHash,
            Convert.ToHexStringLower(digest.Hash!),
            Status(completed, acceptedRows.Count),
            preparedRows,
            rejected
        );
    }

    /// <summary>
    /// Revalidate reuses this pin with only SourceSha256 replaced by the correction file's digest.
    /// </summary>
    public BulkImportPin Pin { get; }
    public int TotalRows => source.Count;

    /// <summary>
    /// Binds the row references to the correction bytes' SHA-256 via CorrectionDigest. Revalidate
    /// recomputes that digest from the same references and bytes and rejects any difference.
    /// Invalid input throws ArgumentException here, whereas Revalidate returns diagnostics.
    /// Positions and evidence digests are only checked against evidence in Revalidate.
    /// </summary>
    public static BulkImportCorrectionSet PinCorrections(
        ImmutableArray<BulkImportRowReference> rows,
        ImmutableArray<byte> contents)
    {
        if (!ValidReferences(rows)) throw new ArgumentException(
            "Supply bounded row references with completion digests.", nameof(rows));
        if (contents.IsDefault || contents.Length > MaxSourceBytes) throw new ArgumentException(
            "Supply bounded correction source bytes.", nameof(contents));
        return new(
            rows,
            CorrectionDigest(
                rows,
                Digest(contents.AsSpan()))
        );
    }

    public BulkImportCorrectionResult Revalidate(
        CompletedEvidence evidence,
        BulkImportCorrectionSet correction,
        ImmutableArray<byte> contents,
        SavedFilterPublication publication,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Every early failure returns a null outcome with a diagnostic code. Evidence made by a
        // preflight with a different scope fails the ScopeHash comparison.
        if (evidence is null || evidence.ScopeHash != scopeHash) return new(
            null, new("CORRECTION_EVIDENCE_MISMATCH", null, null, null, null));
        if (correction is null || !IsSha256(correction.Sha256) || !ValidReferences(correction.Rows)) return new(
            null, new("INVALID_CORRECTION_SET", null, null, null, null));
        if (contents.IsDefault || contents.Length > MaxSourceBytes) return new(
            null, new("INVALID_CORRECTION_SOURCE", null, null, null, null));

        string sourceSha256 = Digest(contents.AsSpan());
        // The recomputed digest ties the correction set to these exact bytes; different contents
        // or altered references give CORRECTION_DIGEST_MISMATCH.
        if (correction.Sha256 != CorrectionDigest(correction.Rows, sourceSha256)) return new(
            null, new("CORRECTION_DIGEST_MISMATCH", null, null, null, null));
        // Keyed by the 1-based row number of each rejection. CaptureCompletion adds one rejection
        // per position, so the keys are unique.
        var rejectedByPosition = evidence.RejectedRows.ToDictionary(row => (int)row.Error.RowNumber);
        var affectedPositions = new HashSet<int>();
        // Each reference must name this evidence's digest, a position in range whose coordinate
        // matches the original source, and a position not already listed. The row must have been
        // rejected in the evidence, still be rejected when re-read from the original source, and
        // have the same diagnostics as recorded.
        foreach (var row in correction.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            if (row.EvidenceSha256 != evidence.Sha256) return new(
                null, new("CORRECTION_ROW_EVIDENCE_MISMATCH", row.SourceRow, null, null, null));
            if (row.Position < 1 || row.Position > source.Count ||
                row.SourceRow != source.Coordinate(row.Position - 1)) return new(
                    null, new("CORRECTION_ROW_POSITION_MISMATCH", row.SourceRow, null, null, null));
            if (!affectedPositions.Add(row.Position)) return new(
                null, new("DUPLICATE_CORRECTION_ROW", row.SourceRow, null, null, null));
            if (!rejectedByPosition.TryGetValue(row.Position, out var previous)) return new(
                null, new("CORRECTION_ROW_PREVIOUSLY_PREPARED", row.SourceRow, null, null, null));
            var latest = source.Read(row.Position - 1);
            if (latest.Diagnostics.IsEmpty) return new(
                null, new("CORRECTION_ROW_PREVIOUSLY_PREPARED", row.SourceRow, null, null, null));
            if (!previous.Diagnostics.SequenceEqual(latest.Diagnostics)) return new(
                null, new("CORRECTION_ROW_EVIDENCE_MISMATCH", row.SourceRow, null, null, null));
        }

        // The correction bytes go through the full Open pipeline under the original pin and
        // mapping, with only the source digest swapped.
        var prepared = Open(
            Pin with { SourceSha256 = sourceSha256 },
            mapping,
            contents,
            publication,
            cancellation
        );
        if (prepared.Preflight is not { } current) return new(null, prepared.Diagnostic!);
        // The recomputed hash keeps the original pin and row count, so it differs only if the
        // column binding differs, for example after a publication change.
        if (ScopeHash(Pin, mapping.Workbook, current.columns, source.Count) != scopeHash) return new(
            null, new("CORRECTION_MODEL_MISMATCH", null, null, null, null));
        // For CSV the header must list the same names in the same order. For XLSX the workbook
        // selection must compare equal.
        if (!source.CsvHeader.SequenceEqual(current.source.CsvHeader) ||
            source.WorkbookSelection != current.source.WorkbookSelection) return new(
                null, new("CORRECTION_LAYOUT_MISMATCH", null, null, null, null));
        // Row i of the correction file is the replacement for reference i. Example: references for
        // positions 4 and 9 need a two-row file; its first row replaces position 4 and its second
        // replaces position 9.
        if (current.TotalRows != correction.Rows.Length) return new(
            null, new("CORRECTION_ROW_COUNT_MISMATCH", null, null, null, null));

        var outcomes = ImmutableArray.CreateBuilder<BulkImportCorrectionOutcome>(correction.Rows.Length);
        var resolved = ImmutableArray.CreateBuilder<BulkImportPreparedRow>();
        var changed = ImmutableArray.CreateBuilder<BulkImportRejectedRow>();
        for (int offset = 0; offset < correction.Rows.Length; offset++)
        {
            cancellation.ThrowIfCancellationRequested();
            var reference = correction.Rows[offset];
            var row = current.source.Read(offset);
            // Only XLSX coordinates are worksheet rows that can line up with the original. CSV and
            // JSON Lines coordinates are line numbers within the correction file, so they are not
            // compared.
            if (Pin.Format == BulkImportFormat.Xlsx && row.SourceRow != reference.SourceRow)
                return new(null, new(
                    "CORRECTION_WORKSHEET_ROW_MISMATCH",
                    reference.SourceRow,
                    null,
                    null,
                    null));
            if (row.Diagnostics.IsEmpty)
            {
                // The resolved row keeps the original position and source row, not its coordinate
                // in the correction file.
                var accepted = new BulkImportPreparedRow(
                    reference.Position,
                    reference.SourceRow,
                    row.Cells
                );
                resolved.Add(accepted);
                outcomes.Add(new(reference, accepted, null));
            }
            else
            {
                // Diagnostics are retagged with the original source row, so the rejection points
                // at the row being corrected.
                var rejected = RejectedRow(
                    reference.Position,
                    new(
                        reference.SourceRow,
                        ImmutableArray<BulkImportCell>.Empty,
                        row.Diagnostics.Select(issue => issue with
                        {
                            SourceRow = reference.SourceRow
                        }).ToArray().ToImmutableArray()));
                changed.Add(rejected);
                outcomes.Add(new(reference, null, rejected));
            }
        }

        // Untouched accepted rows plus resolved ones, re-sorted by position. Rejections drop every
        // affected position and add back the ones still failing, so each position appears in
        // exactly one list.
        var rows = evidence.Rows.Concat(resolved)
            .OrderBy(row => row.Position)
            .ToArray()
            .ToImmutableArray();
        var rejectedRows = evidence.RejectedRows
            .Where(row => !affectedPositions.Contains((int)row.Error.RowNumber))
            .Concat(changed)
            .OrderBy(row => row.Error.RowNumber)
            .ToArray()
            .ToImmutableArray();
        // References may arrive in any order; outcomes are reported by original position.
        var orderedOutcomes = outcomes.OrderBy(outcome => outcome.Original.Position)
            .ToImmutableArray();
        cancellation.ThrowIfCancellationRequested();
        return new(
            new(
                evidence.Sha256,
                correction.Sha256,
                Status(source.Count, rows.Length),
                rows,
                rejectedRows,
                orderedOutcomes),
            null);
    }

    /// <summary>
    /// Only checks shape: non-empty, at most MaxRows entries, no nulls, and well-formed evidence
    /// digests. Positions and coordinates are checked against the source in Revalidate.
    /// </summary>
    static bool ValidReferences(ImmutableArray<BulkImportRowReference> rows) =>
        !rows.IsDefaultOrEmpty && rows.Length <= MaxRows &&
        rows.All(row => row is not null && IsSha256(row.EvidenceSha256));

    /// <summary>
    /// The digest depends on how BulkImportRowReference serializes to JSON. Changing that type's
    /// properties changes every correction digest it produces.
    /// </summary>
    static string CorrectionDigest(
        ImmutableArray<BulkImportRowReference> rows,
        string sourceSha256) =>
        Digest(JsonSerializer.SerializeToUtf8Bytes(new { CorrectionVersion = 1, SourceSha256 = sourceSha256, Rows = rows }));

    BulkImportPreflight(
        BulkImportPin pin,
        SourceRows source,
        BulkImportMapping mapping,
        BoundColumn[] columns)
    {
        Pin = pin;
        this.source = source;
        this.mapping = mapping;
        this.columns = columns;
        // Computed once here. Every token and every evidence record from this instance depends on
        // it.
        scopeHash = ScopeHash(pin, mapping.Workbook, columns, source.Count);
    }

    /// <summary>
    /// Returns either a preflight or a diagnostic. Pin shape, mapping revision, presence, size and
    /// digest are checked before any parsing. SourceException thrown while binding or indexing is
    /// caught below and becomes the diagnostic; other exceptions propagate.
    /// </summary>
    public static BulkImportPreparation Open(
        BulkImportPin pin,
        BulkImportMapping mapping,
        ImmutableArray<byte> contents,
        SavedFilterPublication publication,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // ClassId 0 is rejected. Enum.IsDefined rejects numeric format values that are not named
        // members.
        if (pin is null || pin.ClassId == 0 || !Enum.IsDefined(pin.Format) ||
            !OpaqueQueryToken.IsValid(pin.ModelContext) ||
            !OpaqueQueryToken.IsValid(pin.ModelRevision) ||
            !OpaqueQueryToken.IsValid(pin.MappingRevision) || !IsSha256(pin.SourceSha256))
            return new(null, new("INVALID_IMPORT_PIN", null, null, null, null));
        if (mapping is null || mapping.Revision != pin.MappingRevision)
            return new(null, new("MAPPING_REVISION_MISMATCH", null, null, null, null));
        if (contents.IsDefault) return new(null, new("MISSING_SOURCE", null, null, null, null));
        if (contents.Length > MaxSourceBytes) return new(null, new("SOURCE_LIMIT_EXCEEDED", null, null, null, null));
        // The bytes must be exactly the ones whose digest was pinned; any change gives
        // SOURCE_DIGEST_MISMATCH.
        if (Digest(contents.AsSpan()) != pin.SourceSha256) return new(
            null, new("SOURCE_DIGEST_MISMATCH", null, null, null, null));

        try
        {
            BoundColumn[] columns;
            SourceRows source;
            if (pin.Format == BulkImportFormat.Xlsx)
            {
                var request = mapping.Workbook;
                // XLSX needs a workbook request and no named columns, with the request's model
                // context, revision and class matching the pin.
                if (request is null || !mapping.Columns.IsDefaultOrEmpty ||
                    (!request.Columns.IsDefault && request.Columns.Length > MaxColumns) ||
                    request.ModelContext != pin.ModelContext || request.ModelRevision != pin.ModelRevision ||
                    request.ClassId != pin.ClassId)
                    return new(null, new("INVALID_WORKBOOK_MAPPING", null, null, null, null));
                var workbook = XlsxImportPreview.Read(
                    contents.ToArray(),
                    request,
                    publication,
                    out var fields,
                    out var selection);
                // A null field map signals failure, and the first workbook diagnostic is reported.
                if (fields is null) return new(
                    null, WorkbookIssue(workbook.Diagnostics[0]));
                // Source is the field key formatted invariantly. Sorting by AttributeId gives the
                // same cell order that BindNamedColumns produces for text formats.
                columns = fields
                    .Select(column => new BoundColumn(column.Key.ToString(CultureInfo.InvariantCulture), column.Value))
                    .OrderBy(column => column.Field.AttributeId)
                    .ToArray();
                source = IndexWorkbook(workbook, columns, cancellation) with
                {
                    WorkbookSelection = selection
                };
            }
            else
            {
                // Text formats need named columns, between 1 and MaxColumns of them, and no
                // workbook request.
                if (mapping.Workbook is not null || mapping.Columns.IsDefaultOrEmpty ||
                    mapping.Columns.Length > MaxColumns) return new(
                        null, new("INVALID_MAPPING", null, null, null, null));
                var bindingFailure = XlsxImportPreview.BindPublishedFields(
                    pin.ModelContext,
                    pin.ModelRevision,
                    pin.ClassId,
                    publication,
                    out var fields);
                // Known binding issues map to their own codes; any other issue becomes
                // INVALID_PUBLICATION.
                if (bindingFailure is not null) return new(
                    null,
                    new(bindingFailure switch
                    {
                        XlsxImportIssue.ModelScopeMismatch => "MODEL_SCOPE_MISMATCH",
                        XlsxImportIssue.ClassNotPublished => "CLASS_NOT_PUBLISHED",
                        _ => "INVALID_PUBLICATION"
                    }, null, null, null, null));
                columns = BindNamedColumns(mapping.Columns, fields);
                var text = DecodeText(contents);
                // Any format other than XLSX and CSV is read as JSON Lines.
                source = pin.Format == BulkImportFormat.Csv
                    ? IndexCsv(text, columns, cancellation)
                    : IndexJsonLines(text, columns, cancellation);
            }
            cancellation.ThrowIfCancellationRequested();
            // Field names are validated after indexing. A failure still turns into
            // INVALID_PUBLICATION instead of a preflight.
            if (columns.Any(column => !OpaqueQueryToken.IsValid(
                    column.Field.Name,
                    MaxCellCharacters)))
                return new(null, new("INVALID_PUBLICATION", null, null, null, null));
            return new(new(pin, source, mapping, columns), null);
        }
        catch (SourceException exception)
        {
            return new(null, exception.Diagnostic);
        }
    }

    /// <summary>
    /// Reads up to maxRows rows from the checkpoint's position and returns them with the checkpoint
    /// for the following call. Row positions in the results are 1-based. A bad size or checkpoint
    /// yields an empty page with a null checkpoint.
    /// </summary>
    public BulkImportPage Advance(
        BulkImportCheckpoint checkpoint,
        int maxRows,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        if (maxRows is < 1 or > MaxRowsPerPage)
            return new(BulkImportStatus.InvalidBatchSize, null, ImmutableArray<BulkImportPreparedRow>.Empty,
                ImmutableArray<BulkImportRejectedRow>.Empty);
        if (!IsCheckpoint(checkpoint)) return new(BulkImportStatus.InvalidCheckpoint, null,
            ImmutableArray<BulkImportPreparedRow>.Empty, ImmutableArray<BulkImportRejectedRow>.Empty);

        int start = (int)checkpoint.Progress.Position;
        // Clamped to the row count. Example: position 1000, maxRows 1024, 1500 rows gives end
        // 1500.
        int end = Math.Min(start + maxRows, source.Count);
        var rows = ImmutableArray.CreateBuilder<BulkImportPreparedRow>();
        var rejected = ImmutableArray.CreateBuilder<BulkImportRejectedRow>();
        for (int position = start; position < end; position++)
        {
            cancellation.ThrowIfCancellationRequested();
            var read = source.Read(position);
            if (read.Diagnostics.IsEmpty)
                rows.Add(new BulkImportPreparedRow(position + 1, read.SourceRow, read.Cells));
            else rejected.Add(RejectedRow(position + 1, read));
        }
        cancellation.ThrowIfCancellationRequested();
        // prepared is the running accepted total. IsCheckpoint later requires the token to match
        // this exact pair of end and prepared.
        int prepared = checkpoint.PreparedRows + rows.Count;
        // With no rows left, the same checkpoint is returned. Otherwise the token hashes
        // scopeHash, end and prepared, e.g. scopeHash/512/480.
        var next = end == start ? checkpoint : new BulkImportCheckpoint(
            new JobCheckpoint(end, Token(end, prepared)),
            prepared);
        return new(Status(end, prepared), next, rows.ToImmutable(), rejected.ToImmutable());
    }

    /// <summary>
    /// The position must lie in 0..Count and PreparedRows in 0..position. Position 0 must be
    /// exactly JobCheckpoint.Initial, and any later position must carry the token Advance would
    /// have issued for it.
    /// </summary>
    bool IsCheckpoint([NotNullWhen(true)] BulkImportCheckpoint? checkpoint)
    {
        if (checkpoint?.Progress is not { } progress || progress.Position < 0 ||
            progress.Position > source.Count || checkpoint.PreparedRows < 0 ||
            checkpoint.PreparedRows > progress.Position) return false;
        return progress.Position == 0
            ? progress == JobCheckpoint.Initial
            : progress.ContinuationToken == Token((int)progress.Position, checkpoint.PreparedRows);
    }

    /// <summary>
    /// Short of the end the status is InProgress. At the end: 0 rows gives Empty, 0 prepared gives
    /// NoValidRows, all prepared gives Ready, otherwise Partial (e.g. 10 rows with 7 prepared).
    /// </summary>
    BulkImportStatus Status(int through, int prepared) => through >= source.Count
        ? (through == 0 ? BulkImportStatus.Empty :
            prepared == 0 ? BulkImportStatus.NoValidRows :
            prepared == through ? BulkImportStatus.Ready : BulkImportStatus.Partial)
        : BulkImportStatus.InProgress;

    /// <summary>
    /// Requires at least one diagnostic. The first diagnostic supplies the error code and the JSON
    /// pointer, which uses the zero-based row index. Example: position 5 with attribute 12 gives
    /// /rows/4/fields/12; without an attribute it gives /rows/4.
    /// </summary>
    static BulkImportRejectedRow RejectedRow(int position, ReadRow row)
    {
        var first = row.Diagnostics[0];
        string pointer = $"/rows/{position - 1}";
        if (first.AttributeId is { } id) pointer += $"/fields/{id}";
        return new(row.SourceRow,
            new((long)position, first.Code, pointer, false),
            row.Diagnostics);
    }

    /// <summary>
    /// Invariant formatting keeps the token independent of the current culture.
    /// </summary>
    string Token(int position, int prepared) => Digest(Encoding.UTF8.GetBytes(
        FormattableString.Invariant($"{scopeHash}/{position}/{prepared}")));

    /// <summary>
    /// Covers the pin (including its source digest), worksheet selection, each column's source and
    /// field metadata, and the row count. Any change here alters every token and makes older
    /// checkpoints and evidence fail.
    /// </summary>
    static string ScopeHash(
        BulkImportPin pin,
        XlsxImportRequest? workbook,
        BoundColumn[] columns,
        int count) => Digest(JsonSerializer.SerializeToUtf8Bytes(new
        {
            EvidenceVersion = 1,
            Pin = pin,
            Worksheet = workbook is null ? null : new
            {
                workbook.SheetName,
                workbook.NamedRangeName,
                workbook.TableName,
                workbook.FirstDataRow
            },
            Columns = columns.Select(column => new
            {
                column.Source,
                column.Field.AttributeId,
                column.Field.DeclaringClassId,
                column.Field.Name,
                column.Field.Type,
                column.Field.Nullable,
                column.Field.MaxTextLength
            }),
            Count = count
        }));

    /// <summary>
    /// Lowercase hex with 64 characters, the only form IsSha256 accepts.
    /// </summary>
    static string Digest(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexStringLower(SHA256.HashData(bytes));

    static bool IsSha256(string? digest) =>
        digest?.Length == 64 && digest.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Each entry needs a valid source name, a nonzero attribute and a published field, and neither
    /// the source nor the attribute may repeat. Failures throw SourceException, which Open catches.
    /// The result is sorted by AttributeId regardless of mapping order.
    /// </summary>
    static BoundColumn[] BindNamedColumns(
        ImmutableArray<BulkImportColumn> mapping,
        IReadOnlyDictionary<int, ClassField> fields)
    {
        var sources = new HashSet<string>(StringComparer.Ordinal);
        var attributes = new HashSet<int>();
        var result = new BoundColumn[mapping.Length];
        for (int offset = 0; offset < mapping.Length; offset++)
        {
            var column = mapping[offset];
            if (column is null || !OpaqueQueryToken.IsValid(
                    column.Source,
                    MaxCellCharacters) || column.AttributeId == 0)
                throw new SourceException(new("INVALID_MAPPING", null, null, column?.AttributeId, null));
            if (!fields.TryGetValue(column.AttributeId, out var field))
                throw new SourceException(new("FIELD_NOT_PUBLISHED", null, null, column.AttributeId, null));
            if (!sources.Add(column.Source) || !attributes.Add(column.AttributeId))
                throw new SourceException(new("DUPLICATE_MAPPING", null, null, column.AttributeId, null));
            result[offset] = new(column.Source, field);
        }
        return result.OrderBy(column => column.Field.AttributeId).ToArray();
    }

    static SourceRows IndexWorkbook(
        XlsxImportResult preview,
        BoundColumn[] columns,
        CancellationToken cancellation)
    {
        // Clean worksheet rows are keyed by worksheet row number. Their cells are looked up by
        // field name, in column (attribute) order.
        var rows = preview.Rows.ToDictionary(row => row.Row, row => new ReadRow(
            row.Row,
            columns.Select(column => column.Cell(row.Values[column.Field.Name])).ToArray().ToImmutableArray(),
            ImmutableArray<BulkImportDiagnostic>.Empty));
        // Diagnostics are grouped by worksheet row, and each group becomes one rejected row with
        // no cells.
        foreach (var group in preview.Diagnostics.GroupBy(issue => issue.Row!.Value))
        {
            cancellation.ThrowIfCancellationRequested();
            rows.Add(group.Key, new(
                group.Key,
                ImmutableArray<BulkImportCell>.Empty,
                group.Select(WorkbookIssue).ToArray().ToImmutableArray()));
        }
        // Coverage is checked after all rows are collected, counting clean and rejected rows
        // together.
        CheckCoverage(rows.Count, columns.Length);
        // Position i is the i-th row in worksheet order, and its coordinate is the worksheet row
        // number.
        var ordered = rows.OrderBy(entry => entry.Key).Select(entry => entry.Value).ToArray();
        return new(ordered.Length, index => ordered[index], index => ordered[index].SourceRow);
    }

    /// <summary>
    /// The issue name gets an XLSX_ prefix, and the original workbook diagnostic is kept as the
    /// last argument.
    /// </summary>
    static BulkImportDiagnostic WorkbookIssue(XlsxImportDiagnostic issue) =>
        new("XLSX_" + issue.Issue, issue.Row, issue.Column, issue.AttributeId, issue);

    static void CheckCoverage(int rows, int columns)
    {
        // The long product avoids int overflow. Example: 1000 rows times 256 columns is 256,000,
        // which exceeds MaxCells.
        if (rows > MaxRows || (long)rows * columns > MaxCells)
            throw new SourceException(new("SOURCE_LIMIT_EXCEEDED", null, null, null, null));
    }

    static string DecodeText(ImmutableArray<byte> contents)
    {
        var bytes = contents.AsSpan();
        // Skips a leading UTF-8 byte order mark (three bytes) so it does not become part of the
        // first header name or JSON line.
        if (bytes.StartsWith("\uFEFF"u8)) bytes = bytes[3..];
        try { return StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException)
        {
            throw new SourceException(new("INVALID_UTF8", null, null, null, null));
        }
    }

    static SourceRows IndexCsv(
        string text,
        BoundColumn[] columns,
        CancellationToken cancellation)
    {
        // An empty source gives zero rows. Its delegates are never called because Count is 0.
        if (text.Length == 0) return new(0, _ => throw new InvalidOperationException("The source is empty."),
            _ => throw new InvalidOperationException("The source is empty."));
        int offset = 0, sourceRow = 1;
        // The first record is the header. Names must be valid and unique, and the header must hold
        // exactly the mapped source names in any order.
        var header = ReadCsvRecord(text, ref offset, ref sourceRow);
        var indexes = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int index = 0; index < header.Cells.Length; index++)
        {
            string name = header.Cells[index].Text;
            if (!OpaqueQueryToken.IsValid(name, MaxCellCharacters))
                throw new SourceException(new("INVALID_CSV_HEADER", 1, index + 1, null, null));
            if (!indexes.TryAdd(name, index))
                throw new SourceException(new("DUPLICATE_SOURCE_COLUMN", 1, index + 1, null, null));
        }
        // mapped[i] is the header index of bound column i, which lets attribute-ordered columns
        // read cells in file order.
        var mapped = columns.Select(column => indexes.GetValueOrDefault(column.Source, -1)).ToArray();
        if (indexes.Count != columns.Length || mapped.Contains(-1))
            throw new SourceException(new("CSV_HEADER_MAPPING_MISMATCH", 1, null, null, null));
        var rows = new List<CsvRecord>();
        // Header cells count toward MaxCells along with every data cell.
        int totalCells = header.Cells.Length;
        // Records are split eagerly, but values are converted only when Read is called. A trailing
        // line break ends the last record without adding an empty one.
        while (offset < text.Length)
        {
            cancellation.ThrowIfCancellationRequested();
            CheckCoverage(rows.Count + 1, columns.Length);
            var row = ReadCsvRecord(text, ref offset, ref sourceRow);
            totalCells += row.Cells.Length;
            if (totalCells > MaxCells) throw new SourceException(
                new("SOURCE_LIMIT_EXCEEDED", row.SourceRow, null, null, null));
            rows.Add(row);
        }
        // The coordinate is the physical line on which each record starts.
        return new(rows.Count, index => ReadCsvRow(rows[index], columns, mapped), index => rows[index].SourceRow)
        {
            CsvHeader = header.Cells.Select(cell => cell.Text).ToArray().ToImmutableArray()
        };
    }

    /// <summary>
    /// Reads one record starting at offset. It advances offset past the record's terminator and
    /// sourceRow by each line break consumed, including breaks inside quoted fields. CRLF, lone CR
    /// and lone LF each count as one line.
    /// </summary>
    static CsvRecord ReadCsvRecord(string text, ref int offset, ref int sourceRow)
    {
        var cells = new List<CsvCell>();
        int recordStart = offset, recordRow = sourceRow;
        do
        {
            if (cells.Count == MaxColumns) throw new SourceException(
                new("SOURCE_LIMIT_EXCEEDED", recordRow, cells.Count + 1, null, null));
            bool quoted = offset < text.Length && text[offset] == '"';
            string value;
            if (quoted)
            {
                var builder = new StringBuilder();
                offset++;
                bool closed = false;
                // The record length limit is measured from the record's start, so it also bounds
                // multi-line quoted fields.
                while (offset < text.Length && offset - recordStart <= MaxRecordCharacters)
                {
                    char character = text[offset++];
                    if (character == '"')
                    {
                        // A doubled quote skips the second quote and appends a single quote below.
                        // A lone quote closes the field.
                        if (offset == text.Length || text[offset] != '"')
                        {
                            closed = true;
                            break;
                        }
                        offset++;
                    }
                    else if (character == '\r' || (character == '\n' && text[offset - 2] != '\r'))
                        sourceRow++;
                    builder.Append(character);
                }
                if (offset - recordStart > MaxRecordCharacters)
                    throw new SourceException(new("SOURCE_LIMIT_EXCEEDED", recordRow, cells.Count + 1, null, null));
                // An unclosed quote, or text after the closing quote, is MALFORMED_CSV.
                if (!closed || (offset < text.Length && !IsCsvSeparator(text[offset])))
                    throw new SourceException(new("MALFORMED_CSV", recordRow, cells.Count + 1, null, null));
                value = builder.ToString();
            }
            else
            {
                var begin = offset;
                while (offset < text.Length && !IsCsvSeparator(text[offset]) &&
                       offset - recordStart <= MaxRecordCharacters)
                {
                    // Unquoted fields may not contain quotes at all.
                    if (text[offset] == '"')
                        throw new SourceException(new("MALFORMED_CSV", recordRow, cells.Count + 1, null, null));
                    offset++;
                }
                if (offset - recordStart > MaxRecordCharacters)
                    throw new SourceException(new("SOURCE_LIMIT_EXCEEDED", recordRow, cells.Count + 1, null, null));
                value = text[begin..offset];
            }
            // Quoted is kept so that an empty quoted field ("") stays an empty string, while an
            // empty unquoted field means null.
            cells.Add(new(value, quoted));
            if (offset == text.Length) break;
            char separator = text[offset++];
            if (separator == ',') continue;
            // A comma continues the record. A line break ends it, with CRLF consumed as one break.
            // Reaching the end of the text ends it without counting a new line.
            if (separator == '\r' && offset < text.Length && text[offset] == '\n') offset++;
            sourceRow++;
            break;
        }
        while (true);
        return new(recordRow, cells.ToArray());
    }

    static bool IsCsvSeparator(char character) =>
        character is '\r' or '\n' or ',';

    static ReadRow ReadCsvRow(
        CsvRecord row,
        BoundColumn[] columns,
        int[] mapped)
    {
        // A blank line is read as one empty cell, so it is rejected here unless exactly one column
        // is mapped.
        if (row.Cells.Length != columns.Length)
            return RejectRow(row.SourceRow, "CSV_ROW_WIDTH_MISMATCH");
        var values = ImmutableArray.CreateBuilder<BulkImportCell>(columns.Length);
        var diagnostics = ImmutableArray.CreateBuilder<BulkImportDiagnostic>();
        for (int offset = 0; offset < columns.Length; offset++)
        {
            int mappedOffset = mapped[offset];
            // Diagnostic columns are 1-based header positions, not attribute-order offsets.
            var cell = row.Cells[mappedOffset];
            var field = columns[offset].Field;
            string? code = ReadCsvValue(cell, field, out var value);
            if (code is null) values.Add(columns[offset].Cell(value));
            else diagnostics.Add(new(code, row.SourceRow, mappedOffset + 1, field.AttributeId, null));
        }
        // Any diagnostic drops every cell, so a row has either cells or diagnostics, never both.
        return new(row.SourceRow,
            diagnostics.Count == 0 ? values.MoveToImmutable() : ImmutableArray<BulkImportCell>.Empty,
            diagnostics.ToImmutable());
    }

    /// <summary>
    /// An unquoted empty cell is null. Integer and Reference values accept an optional leading
    /// minus and ASCII digits only, so "-12" passes while "+5", " 5" and "1e3" do not. An
    /// out-of-range number fails TryParse. Booleans must be exactly lowercase "true" or "false".
    /// Everything else goes through ReadTextValue.
    /// </summary>
    static string? ReadCsvValue(CsvCell cell, ClassField field, out LegacyValue value)
    {
        value = default;
        if (!cell.Quoted && cell.Text.Length == 0)
        {
            if (!field.Nullable) return "NULL_NOT_ALLOWED";
            return null;
        }
        if (field.Type is LegacyFieldType.Integer or LegacyFieldType.Reference)
        {
            var digits = cell.Text.AsSpan();
            if (digits.StartsWith("-")) digits = digits[1..];
            if (digits.IsEmpty || digits.IndexOfAnyExceptInRange('0', '9') >= 0 ||
                !long.TryParse(cell.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long number))
                return "INCOMPATIBLE_VALUE";
            return ReadInteger(field, number, out value);
        }
        if (field.Type == LegacyFieldType.Boolean)
        {
            if (cell.Text is not ("true" or "false")) return "INCOMPATIBLE_VALUE";
            value = LegacyValue.FromBoolean(cell.Text == "true");
            return null;
        }
        return ReadTextValue(cell.Text, field, out value);
    }

    /// <summary>
    /// Splits on \n and drops one trailing \r, with one row per line. A final line break adds no
    /// row, while a blank line in between becomes a row that fails to parse. Coordinates are
    /// 1-based line numbers.
    /// </summary>
    static SourceRows IndexJsonLines(
        string text,
        BoundColumn[] columns,
        CancellationToken cancellation)
    {
        var rows = new List<ReadOnlyMemory<char>>();
        int start = 0;
        while (start < text.Length)
        {
            cancellation.ThrowIfCancellationRequested();
            CheckCoverage(rows.Count + 1, columns.Length);
            int lineBreak = text.IndexOf('\n', start);
            int end = lineBreak < 0 ? text.Length : lineBreak;
            int length = end - start;
            if (length > 0 && text[end - 1] == '\r') length--;
            if (length > MaxRecordCharacters) throw new SourceException(
                new("SOURCE_LIMIT_EXCEEDED", rows.Count + 1, null, null, null));
            rows.Add(text.AsMemory(start, length));
            start = end + 1;
        }
        // Maps source name to column offset. Source names are already unique after
        // BindNamedColumns.
        var indexes = columns.Select((column, index) => new { column.Source, index })
            .ToDictionary(entry => entry.Source, entry => entry.index, StringComparer.Ordinal);
        return new(rows.Count, index => ReadJsonRow(rows[index], index + 1, columns, indexes), index => index + 1);
    }

    /// <summary>
    /// Parses one line with nesting depth limited to 16, and the root must be an object. Properties
    /// are numbered from 1 in document order, and that number is the diagnostic column. Duplicate
    /// and unmapped names become diagnostics, while more than MaxColumns properties rejects the row
    /// outright. Parse errors become MALFORMED_JSON_ROW.
    /// </summary>
    static ReadRow ReadJsonRow(
        ReadOnlyMemory<char> line,
        int row,
        BoundColumn[] columns,
        Dictionary<string, int> indexes)
    {
        try
        {
            using var document = JsonDocument.Parse(line, new() { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return RejectRow(row, "INVALID_JSON_ROW_SHAPE");
            var selected = new (JsonElement Value, int Ordinal)[columns.Length];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var diagnostics = ImmutableArray.CreateBuilder<BulkImportDiagnostic>();
            int properties = 0;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (++properties > MaxColumns) return RejectRow(row, "ROW_COLUMN_LIMIT_EXCEEDED");
                bool mapped = indexes.TryGetValue(property.Name, out int offset);
                if (!seen.Add(property.Name))
                    diagnostics.Add(new("DUPLICATE_SOURCE_COLUMN", row, properties, mapped ? columns[offset].Field.AttributeId : null, null));
                else if (!mapped)
                    diagnostics.Add(new("UNMAPPED_SOURCE_COLUMN", row, properties, null, null));
                else selected[offset] = (property.Value, properties);
            }
            var values = ImmutableArray.CreateBuilder<BulkImportCell>(columns.Length);
            for (int offset = 0; offset < columns.Length; offset++)
            {
                var field = columns[offset].Field;
                // A mapped property absent from the line leaves a default element whose ValueKind
                // is Undefined, with ordinal 0, reported with no column.
                var (element, ordinal) = selected[offset];
                string? code = ReadJsonValue(element, field, out var value);
                if (code is null) values.Add(columns[offset].Cell(value));
                else diagnostics.Add(new(code, row, ordinal == 0 ? null : ordinal, field.AttributeId, null));
            }
            return new(row, diagnostics.Count == 0 ? values.MoveToImmutable() : ImmutableArray<BulkImportCell>.Empty,
                diagnostics.ToImmutable());
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return RejectRow(row, "MALFORMED_JSON_ROW");
        }
    }

    /// <summary>
    /// Null passes only for nullable fields. Numbers are accepted only if they fit Int64 and then
    /// go to ReadInteger, so Decimal fields need a JSON string. JSON booleans only fit Boolean
    /// fields. Strings go to ReadTextValue, and any other kind gives INCOMPATIBLE_VALUE.
    /// </summary>
    static string? ReadJsonValue(JsonElement element, ClassField field, out LegacyValue value)
    {
        value = default;
        switch (element.ValueKind)
        {
            case JsonValueKind.Undefined: return "MISSING_SOURCE_COLUMN";
            case JsonValueKind.Null:
                if (!field.Nullable) return "NULL_NOT_ALLOWED";
                return null;
            case JsonValueKind.Number when element.TryGetInt64(out long number):
                return ReadInteger(field, number, out value);
            case JsonValueKind.True or JsonValueKind.False when field.Type == LegacyFieldType.Boolean:
                value = LegacyValue.FromBoolean(element.GetBoolean());
                return null;
            case JsonValueKind.String:
                return ReadTextValue(element.GetString()!, field, out value);
            default: return "INCOMPATIBLE_VALUE";
        }
    }

    /// <summary>
    /// Integer fields take any long. Reference fields need a nonzero value within int range, so
    /// 3000000000 or 0 is rejected. Any other field type rejects a numeric value.
    /// </summary>
    static string? ReadInteger(
        ClassField field,
        long number,
        out LegacyValue value)
    {
        value = default;
        if (field.Type == LegacyFieldType.Integer)
            value = LegacyValue.FromInteger(number);
        else if (field.Type == LegacyFieldType.Reference)
        {
            if (number < int.MinValue || number > int.MaxValue || number == 0)
                return "INCOMPATIBLE_VALUE";
            value = LegacyValue.FromInteger(number);
        }
        else return "INCOMPATIBLE_VALUE";
        return null;
    }

    /// <summary>
    /// The length cap is the field's MaxTextLength, but never above MaxCellCharacters; e.g. 40000
    /// becomes 32767 and null also means 32767. The content check depends on the field type: Text,
    /// Decimal, or otherwise the temporal check. Accepted values are stored as text.
    /// </summary>
    static string? ReadTextValue(
        string text,
        ClassField field,
        out LegacyValue value)
    {
        value = default;
        if (text.Length > Math.Min(field.MaxTextLength ?? MaxCellCharacters, MaxCellCharacters))
            return "TEXT_TOO_LONG";
        bool valid = field.Type switch
        {
            LegacyFieldType.Text => OpaqueQueryToken.IsValid(text, MaxCellCharacters, true),
            LegacyFieldType.Decimal => NativeReadPayload.IsInvariantDecimal(text.AsSpan()),
            _ => NativeReadPayload.IsInvariantTemporal(field.Type, text)
        };
        if (!valid) return "INCOMPATIBLE_VALUE";
        value = LegacyValue.FromText(text);
        return null;
    }

    /// <summary>
    /// A whole-row rejection with one diagnostic that names no column or attribute.
    /// </summary>
    static ReadRow RejectRow(int row, string code) => new(row, ImmutableArray<BulkImportCell>.Empty,
        ImmutableArray.Create(new BulkImportDiagnostic(code, row, null, null, null)));
    /// <summary>
    /// Cell requires the field to have an AttributeId. Source is the CSV header or JSON property
    /// name, or the formatted field key for XLSX.
    /// </summary>
    sealed record BoundColumn(string Source, ClassField Field)
    { public BulkImportCell Cell(LegacyValue value) => new(Field.AttributeId!.Value, value); }
    sealed record ReadRow(
        int SourceRow,
        ImmutableArray<BulkImportCell> Cells,
        ImmutableArray<BulkImportDiagnostic> Diagnostics);
    /// <summary>
    /// Read converts the row at a zero-based index each time it is called. Coordinate returns its
    /// source row number without parsing. CsvHeader is set only for CSV and WorkbookSelection only
    /// for XLSX; Revalidate compares both.
    /// </summary>
    sealed record SourceRows(
        int Count,
        Func<int, ReadRow> Read,
        Func<int, int> Coordinate)
    {
        public ImmutableArray<string> CsvHeader { get; init; } =
            ImmutableArray<string>.Empty;
        public XlsxImportPreview.Selection? WorkbookSelection { get; init; }
    }
    /// <summary>
    /// Carries a diagnostic out of binding and indexing to the catch in Open.
    /// </summary>
    sealed class SourceException(BulkImportDiagnostic diagnostic) : Exception
    { public BulkImportDiagnostic Diagnostic { get; } = diagnostic; }
    readonly record struct CsvCell(string Text, bool Quoted);
    sealed record CsvRecord(int SourceRow, CsvCell[] Cells);

    /// <summary>
    /// Can only be constructed within its own assembly; CaptureCompletion builds it once every row
    /// has been verified.
    /// </summary>
    public sealed class CompletedEvidence
    {
        internal CompletedEvidence(
            BulkImportPin pin,
            string scopeHash,
            string sha256,
            BulkImportStatus status,
            ImmutableArray<BulkImportPreparedRow> rows,
            ImmutableArray<BulkImportRejectedRow> rejectedRows)
        {
            Pin = pin;
            ScopeHash = scopeHash;
            Sha256 = sha256;
            Status = status;
            Rows = rows;
            RejectedRows = rejectedRows;
        }

        /// <summary>
        /// Not public; Revalidate compares it with its own scopeHash so that evidence from another
        /// scope is refused.
        /// </summary>
        internal string ScopeHash { get; }
        public BulkImportPin Pin { get; }
        public string Sha256 { get; }
        public BulkImportStatus Status { get; }
        public ImmutableArray<BulkImportPreparedRow> Rows { get; }
        public ImmutableArray<BulkImportRejectedRow> RejectedRows { get; }
    }
}
