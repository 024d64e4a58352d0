/*
 * Implements a read-only client for the v1 HTTP API, covering capability probes, class models,
 * records, cursor-paged queries, OData Records reads, named queries, saved filters, bulk exports
 * and bounded BI windows. Nearly every read goes through ReadAsync: it sends a relative request
 * against the HttpClient's base address, turns any non-200 status into an exception built by
 * ReadFailureAsync, parses the JSON body and passes it to a decode delegate that checks the
 * payload. Query paging follows cursors and keeps the first page's snapshot revision, and exports
 * are built on that paging with total-count, duplicate-ID and text-budget checks. BI reads first
 * discover capabilities, the service document, the CSDL and the class model, then page through
 * Records with a BiTraversal that carries duplicate-detection state across continuation windows.
 * OData paths need the HttpClient's BaseAddress to be set.
 */
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

/// <summary>Calls only the allowlisted read-only v1 API.</summary>
public sealed class LegacyApiClient
{
    /// <summary>
    /// Shared by request bodies and every response decode: camelCase names, a duplicated JSON
    /// property is an error instead of last-wins, and required constructor parameters must be
    /// present.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true
    };

    /// <summary>
    /// Shape of an application/problem+json body. ReadFailureAsync accepts it only when Status
    /// equals the HTTP status, Code and TraceId are not blank, and every violation has a JSON
    /// Pointer and a message.
    /// </summary>
    private sealed record Problem(
        int Status, string Code, string TraceId, bool Retryable,
        FieldViolation[]? Violations = null, string? Type = null, string? Title = null,
        string? Detail = null, string? Instance = null);

    /// <summary>
    /// Relative request paths resolve against this client's BaseAddress, and GetODataAbsolutePath
    /// needs that same base to build OData contexts and next links.
    /// </summary>
    private readonly HttpClient http;

    /// <summary>
    /// Reads one pinned snapshot of a fresh query and renders it through the
    /// local export job. The artifact is returned only after it validates.
    /// </summary>
    public async Task<BulkExportArtifact> ExportQueryAsync(
        string database, int classId, QueryRequest query,
        SavedFilterPublication publication, BulkExportFormat format,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before any binding or network work starts.
        cancellationToken.ThrowIfCancellationRequested();
        // Binding validates the database, query, publication and format, and returns a copied
        // publication, the request with its model revision fixed, and the projected fields in
        // caller order.
        var (capturedPublication, request, fields) = BindExportQuery(
            database, classId, query, publication, format);
        // Every row of the snapshot is held in memory here. The XLSX path instead streams rows one
        // at a time.
        var rows = new List<QueryRow>();
        // Stays null unless at least one page is yielded. ReadExportPagesAsync hands out the same
        // scope object with every page.
        BulkExportScope? scope = null;
        await foreach (var (pageScope, page) in ReadExportPagesAsync(database, classId, request,
            capturedPublication.ModelContext, cancellationToken).ConfigureAwait(false))
        {
            // Overwriting on each page is harmless, because the scope is fixed by the first page.
            scope = pageScope;
            rows.AddRange(page.Rows);
        }
        // With no page read there is no pinned scope to hand to the export job, so the snapshot is
        // reported as incomplete.
        var pin = scope ?? throw new BulkExportQueryException(new BulkExportDiagnostic(
            "INCOMPLETE_SNAPSHOT", "/snapshot", null));
        // The pages are merged into one cursor-less page that carries the pinned revision and the
        // pinned total row count.
        var snapshotPage = new QueryPage(pin.SnapshotRevision, null, rows)
        {
            TotalCount = pin.TotalRows
        };
        // The null-forgiving access holds because BindExportQuery rejects any projected field
        // without an AttributeId.
        var ids = fields.Select(static field => field.AttributeId!.Value).ToImmutableArray();
        // The job renders synchronously from the in-memory snapshot. RenderExport returns the
        // artifact only after its digest and length checks pass.
        return RenderExport(pin, capturedPublication, ids, format,
            new BulkExportSnapshot(pin, snapshotPage), cancellationToken);
    }

    /// <summary>
    /// Streams the native export contract into one local uncompressed XLSX
    /// file without representing more than one pinned snapshot page at a time.
    /// The complete file is rendered from a preflight to a temporary file and
    /// is published only after the whole artifact validates. A failed attempt
    /// removes the temporary file and leaves the destination untouched.
    /// </summary>
    public async Task<BulkExportScope> ExportQueryToXlsxAsync(
        string database, int classId, QueryRequest query,
        SavedFilterPublication publication, string destinationPath,
        int maxDataRowsPerSheet = 50000,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before argument checks, so an already-cancelled token wins over
        // a bad argument.
        cancellationToken.ThrowIfCancellationRequested();
        // A sheet must hold at least one data row.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDataRowsPerSheet, 1);
        // The upper bound is one less than the 1,048,576-row limit of an XLSX worksheet.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxDataRowsPerSheet, 1048575);
        // The query and publication are bound before the destination is inspected, so query errors
        // come first and no file is touched for them.
        var (capturedPublication, request, fields) = BindExportQuery(
            database, classId, query, publication, BulkExportFormat.Xlsx);

        // A null, empty or blank path is refused before it is resolved.
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // Relative paths resolve against the current directory. All later checks and the final
        // move use this absolute form.
        var destination = Path.GetFullPath(destinationPath);
        // On Windows only drive-letter paths on non-network drives are accepted.
        if (OperatingSystem.IsWindows())
        {
            // A root such as "C:\" has length 3 with ':' at index 1. A UNC root such as
            // "\\server\share" fails the length test.
            var root = Path.GetPathRoot(destination);
            if (root?.Length != 3 || root[1] != ':' ||
                destination.AsSpan(root.Length).Contains(':') ||
                new DriveInfo(root).DriveType == DriveType.Network)
            {
                throw new ArgumentException("Supply a local file path.",
                    nameof(destinationPath));
            }
        }
        // The destination must not exist yet. The final File.Move with overwrite false refuses as
        // well if the destination appears later.
        if (Path.Exists(destination)) throw new IOException("The XLSX destination already exists.");
        // GetDirectoryName returns null for a bare root, which cannot name a new file.
        var directory = Path.GetDirectoryName(destination)
            ?? throw new ArgumentException("Supply the path of a new file.", nameof(destinationPath));
        // The temporary file sits in the destination's directory, so publishing is a move within
        // one directory. The "N" format gives 32 hex digits with no dashes.
        var temporary = Path.Combine(directory,
            $".legacy-api-xlsx-{Guid.NewGuid():N}.tmp");

        // One column per projected field, in projection order, matching the order of the value
        // arrays that ReadExportRows yields.
        var columns = fields.Select(static field => new XlsxExport.BoundSheetColumn(
            field.Name, field.Type, field.Nullable, field.AttributeId)).ToArray();
        // Assigned inside the ReadExportRows iterator as pages arrive, and read after the workbook
        // is written.
        BulkExportScope? scope = null;
        // Tells the finally block whether a temporary file of ours exists that has to be removed.
        bool temporaryCreated = false;
        try
        {
            // CreateNew throws if a file with the temporary name already exists, so an existing
            // file is never overwritten. FileShare.None keeps other handles out while writing.
            await using (var output = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                // Set right after creation, so any failure from here on deletes the partial file.
                // If the constructor itself throws, nothing is deleted.
                temporaryCreated = true;
                // The writer pulls rows lazily from ReadExportRows, so HTTP pages are fetched as
                // the workbook is written. A non-null result is a rejection message.
                var diagnostic = await XlsxExport.WriteBoundWorkbookToAsync(
                    output, "Data", columns,
                    ReadExportRows(), maxDataRowsPerSheet,
                    cancellationToken).ConfigureAwait(false);
                // A rejected workbook throws inside the try, so the finally block removes the
                // temporary file.
                if (diagnostic is not null)
                    throw new BulkExportQueryException(new BulkExportDiagnostic(
                        "XLSX_EXPORT_REJECTED", "/snapshot", diagnostic));
                // Flushed explicitly with the token before the stream is disposed, so write errors
                // surface here inside the try.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // No pinned scope means no page was read, so the file is not published.
            var pin = scope ?? throw new BulkExportQueryException(new BulkExportDiagnostic(
                "INCOMPLETE_SNAPSHOT", "/snapshot", null));
            // Last cancellation check. Once the move below succeeds, the export counts as
            // published.
            cancellationToken.ThrowIfCancellationRequested();
            // Publishes the complete file under its final name. An IOException here leaves the
            // temporary file to the finally block.
            File.Move(temporary, destination, overwrite: false);
            // The temporary name no longer exists after the move, so the finally block has nothing
            // to delete.
            temporaryCreated = false;
            return pin;
        }
        finally
        {
            // Runs on success and on failure, including cancellation. It deletes only while the
            // flag says the temporary file is still ours.
            if (temporaryCreated) File.Delete(temporary);
        }

        // One reused value array per row, in projection order.
        async IAsyncEnumerable<LegacyValue?[]> ReadExportRows(
            [EnumeratorCancellation] CancellationToken cancellation = default)
        {
            // Sized to the projection, so index i always holds the value of fields[i].
            var values = new LegacyValue?[fields.Length];
            await foreach (var (pageScope, page) in ReadExportPagesAsync(database, classId, request,
                capturedPublication.ModelContext, cancellation).ConfigureAwait(false))
            {
                // Writes the enclosing method's scope variable, which is how the pin gets out to
                // the caller after the workbook completes.
                scope = pageScope;
                foreach (var row in page.Rows)
                {
                    // Checked per row, so a large page can be abandoned partway through.
                    cancellation.ThrowIfCancellationRequested();
                    for (var index = 0; index < fields.Length; index++)
                        values[index] = row.Values[fields[index].Name];
                    yield return values;
                }
            }
        }
    }

    /// <summary>
    /// Checks that an export request is a fresh, ungrouped, counted query against one published
    /// class, and copies every piece of the publication the export will use. Throws
    /// ArgumentException for caller mistakes and BulkExportQueryException with a diagnostic for
    /// publication mismatches.
    /// </summary>
    private static (SavedFilterPublication CapturedPublication, QueryRequest Request,
        ImmutableArray<ClassField> Fields) BindExportQuery(
        string database, int classId, QueryRequest query, SavedFilterPublication publication,
        BulkExportFormat format)
    {
        // Called for its validation only. An unconfigured alias throws.
        Alias(database);
        // Negative class IDs pass; only zero is refused.
        ArgumentOutOfRangeException.ThrowIfZero(classId);
        ArgumentNullException.ThrowIfNull(publication);
        // ValidateQuery rejects a null query first, so the null test in the next condition cannot
        // be the one that fires.
        ValidateQuery(query);
        // Refuses numeric values cast to the enum that have no named member.
        if (!Enum.IsDefined(format)) throw new ArgumentOutOfRangeException(nameof(format));
        // The export needs an explicit projection, no group counting, an exact total, no cursor or
        // snapshot, and a page size from 1 to 500. For example, PageSize 0 or 501 is refused here.
        if (query is null || query.Fields is null || query.GroupCountBy is not null ||
            !query.IncludeTotalCount || query.Cursor is not null || query.SnapshotRevision is not null ||
            query.PageSize is < 1 or > 500)
            throw new ArgumentException("Supply a fresh ungrouped query with explicit fields " +
                                        "and an exact total count.", nameof(query));
        // The publication must belong to the same database, carry valid opaque tokens, and agree
        // with any model revision the query already names. Otherwise the export is refused as
        // PUBLICATION_MISMATCH.
        if (publication.Database != database ||
            !OpaqueQueryToken.IsValid(publication.ModelContext) ||
            publication.Model is not { ModelRevision: { } modelRevision, Classes: { } publishedClasses } ||
            !OpaqueQueryToken.IsValid(modelRevision) ||
            (query.ModelRevision is not null && query.ModelRevision != modelRevision))
            throw new BulkExportQueryException(new BulkExportDiagnostic(
                "PUBLICATION_MISMATCH", "/publication", null));
        // Defensively duplicate both the immutable publication tree and every
        // projection selected by the caller, so that no caller collection is
        // aliased while the export job runs.
        var classes = publishedClasses
            .Where(item => item is not null && item.Id == classId).Take(2)
            .ToArray();
        // The list pattern requires exactly one match. The class must also carry the publication's
        // revision and pass the native class check.
        if (classes is not [var classModel] || classModel.ModelRevision != modelRevision ||
            !NativeReadPayload.IsValidClass(classModel, classId))
            throw new BulkExportQueryException(new BulkExportDiagnostic(
                "INVALID_PUBLISHED_CLASS", "/publication", null));
        // UniqueConstraints are copied one level deeper, so each constraint's AttributeIds list is
        // also a new array.
        var capturedClass = classModel with
        {
            Fields = classModel.Fields.ToArray(),
            References = classModel.References?.ToArray(),
            ReverseReferences = classModel.ReverseReferences?.ToArray(),
            UniqueConstraints = classModel.UniqueConstraints?.Select(item => item with
            {
                AttributeIds = item.AttributeIds.ToArray()
            }).ToArray(),
            Extensions = classModel.Extensions?.ToArray()
        };
        // The captured publication's model holds only the captured class, wrapped in a read-only
        // collection.
        var capturedPublication = publication with
        {
            Model = new PublishedModelRevision(modelRevision, new ReadOnlyCollection<ClassModel>(new[] { capturedClass }))
        };
        // A private copy of the projection. It is both what gets bound and what the returned
        // request sends.
        var projection = query.Fields.ToArray();
        // Ordinal keys, so names match case-sensitively. ToDictionary throws if two published
        // fields share a name.
        var fieldByName = capturedClass.Fields.ToDictionary(
            field => field.Name, StringComparer.Ordinal);
        var boundFields = ImmutableArray.CreateBuilder<ClassField>(projection.Length);
        // Each projected name must resolve to a published field that has a stable attribute ID.
        // For example, a bad third name gives the pointer "/fields/2".
        for (var index = 0; index < projection.Length; index++)
        {
            if (!fieldByName.TryGetValue(projection[index], out var field) ||
                field.AttributeId is null)
                throw new BulkExportQueryException(new BulkExportDiagnostic(
                    "INVALID_PROJECTED_FIELD", $"/fields/{index}", null));
            boundFields.Add(field);
        }
        // Every stable attribute ID must be unique within the published class.
        var ids = capturedClass.Fields.Where(static field => field.AttributeId is not null)
            .GroupBy(field => field.AttributeId!.Value);
        if (ids.Any(group => group.Count() != 1))
            throw new BulkExportQueryException(new BulkExportDiagnostic(
                "INVALID_PUBLISHED_CLASS", "/publication", null));
        // The returned request carries the copied projection and the publication's model revision,
        // so every page is read under that revision.
        return (capturedPublication,
            query with { Fields = projection, ModelRevision = modelRevision },
            boundFields.MoveToImmutable());
    }

    // <summary>
    // Renders a pinned snapshot in native BulkExportJob order. The artifact is
    // returned only when the receipt and artifact digest, byte length, scope
    // and format all agree.
    // </summary>
    private static BulkExportArtifact RenderExport(
        BulkExportScope pin, SavedFilterPublication publication,
        ImmutableArray<int> ids, BulkExportFormat format, BulkExportSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // A fresh job ID for each render. It identifies both the preparation and every later
        // transition.
        var jobId = Guid.NewGuid();
        // Preparation receives the pin, the copied publication, the attribute IDs and the complete
        // snapshot, and returns either a job or a diagnostic.
        var preparation = BulkExportJob.Prepare(
            jobId, pin, publication, ids, format, snapshot,
            cancellation: cancellationToken);
        // With no job, the diagnostic is treated as present and becomes the exception.
        var job = preparation.Job ?? throw new BulkExportQueryException(
            preparation.Diagnostic!);
        // The start change carries the job ID and the receipt revision read from the job just
        // before the call.
        var started = job.Control(new JobChange(
            jobId,
            job.Read().Receipt.Revision,
            "start",
            new JobAction.Start(JobCheckpoint.Initial, DateTimeOffset.MaxValue)));
        // Every transition is checked: anything other than Applied with a receipt throws
        // InvalidOperationException.
        var active = AcceptedExportReceipt(started.Status, started.Receipt);
        // The fence comes from the start receipt's lease and is passed unchanged to every advance
        // and to completion.
        var fence = active.Lease.Fence;
        // Advances until the processed count reaches the pinned total or the receipt reports any
        // row error. Each call is given the latest revision and checkpoint.
        while (active.ProcessedRows < pin.TotalRows && active.RowErrors.IsEmpty)
        {
            var advanced = job.Advance(
                active.Revision, active.Checkpoint, fence, 1024,
                cancellationToken);
            active = AcceptedExportReceipt(advanced.Status, advanced.Receipt);
        }
        // Completion runs even after row errors, using the last accepted revision and checkpoint.
        var completed = job.Complete(
            active.Revision, active.Checkpoint, fence, cancellationToken);
        var completedReceipt = AcceptedExportReceipt(
            completed.Status, completed.Receipt);
        // A completion diagnostic wins over the artifact checks below.
        if (completed.Diagnostic is { } completionDiagnostic)
            throw new BulkExportQueryException(completionDiagnostic);

        // The artifact is read back from the job, not taken from the completion result.
        var (_, artifact, _) = job.Read();
        // The artifact must come from a succeeded job, match the pin and format, equal the
        // receipt's result metadata, and have a length and lowercase hex SHA-256 that match its
        // content.
        if (completedReceipt.State != JobState.Succeeded ||
            artifact is null || artifact.Scope != pin ||
            artifact.Format != format ||
            completedReceipt.Result != artifact.Metadata ||
            artifact.Metadata.ByteLength != artifact.Content.Length ||
            artifact.Metadata.Sha256 != Convert.ToHexStringLower(
                SHA256.HashData(artifact.Content.AsSpan())))
        {
            throw new BulkExportQueryException(new BulkExportDiagnostic(
                "INVALID_EXPORT_ARTIFACT", "/artifact", null));
        }
        // A cancellation that arrives during the synchronous render is still honoured, and no
        // artifact is returned.
        return cancellationToken.IsCancellationRequested
            ? throw new OperationCanceledException(cancellationToken)
            : artifact;
    }

    /// <summary>
    /// Lets a job transition through only when it is Applied and carries a receipt, and returns
    /// that receipt.
    /// </summary>
    private static JobReceipt AcceptedExportReceipt(
        JobChangeStatus status, JobReceipt? receipt)
    {
        if (status != JobChangeStatus.Applied || receipt is null)
            throw new InvalidOperationException(
                $"The local export job rejected a transition ({status}).");
        return receipt;
    }

    /// <summary>
    /// The HttpClient is required. Its BaseAddress resolves every relative path, and the OData
    /// methods require it.
    /// </summary>
    public LegacyApiClient(HttpClient httpClient) =>
        http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

    /// <summary>
    /// The plain capabilities probe sends no odataClassId, so ReadCapabilities requires the echoed
    /// class to be absent.
    /// </summary>
    public Task<LegacyApiReadResult<DatabaseCapabilities>> GetCapabilitiesAsync(
        string database, CancellationToken cancellationToken = default) =>
        ReadAsync(new(HttpMethod.Get, "v1/databases/" + Alias(database) + "/capabilities"),
            value => ReadCapabilities(value, database), cancellationToken);

    /// <summary>
    /// Public OData discovery goes through the private reader with preserveInvalidTrace off, so
    /// invalid payloads surface as HttpRequestException.
    /// </summary>
    public Task<LegacyApiReadResult<DatabaseCapabilities>> GetODataCapabilitiesAsync(
        string database, int classId,
        CancellationToken cancellationToken = default) =>
        ReadODataCapabilitiesAsync(database, classId, cancellationToken);

    // <summary>
    // OData discovery without any opt-in transport gate; each opt-in set is
    // requested separately and is absent from an unrequested response.
    // </summary>
    private Task<LegacyApiReadResult<DatabaseCapabilities>> ReadODataCapabilitiesAsync(
        string database, int classId, CancellationToken cancellationToken,
        bool preserveInvalidTrace = false) =>
        ReadAsync(new(HttpMethod.Get, "v1/databases/" + Alias(database) + "/capabilities?odataClassId=" + ClassId(classId)),
            value => ReadCapabilities(value, database, classId), cancellationToken,
            preserveInvalidTrace);

    // <summary>
    // The $orderby/$count gate.
    // </summary>
    public Task<LegacyApiReadResult<DatabaseCapabilities>> GetODataOptionCapabilitiesAsync(
        string database, int classId, CancellationToken cancellationToken = default) =>
        ReadAsync(new(HttpMethod.Get, $"v1/databases/{Alias(database)}/capabilities?odataClassId={ClassId(classId)}&odataOptions=true"),
            value => ReadCapabilities(value, database, classId,
                includeODataOptions: true), cancellationToken);

    // <summary>
    // The $filter gate: equality, ranges, and null checks.
    // </summary>
    public Task<LegacyApiReadResult<DatabaseCapabilities>> GetODataFilterCapabilitiesAsync(
        string database, int classId, CancellationToken cancellationToken = default) =>
        ReadAsync(new(HttpMethod.Get, $"v1/databases/{Alias(database)}/capabilities?odataClassId={ClassId(classId)}&odataFilter=true"),
            value => ReadCapabilities(value, database, classId,
                includeODataFilter: true), cancellationToken);

    // <summary>
    // The filter-tree gate.
    // </summary>
    public Task<LegacyApiReadResult<DatabaseCapabilities>> GetODataFilterTreeCapabilityAsync(
        string database, int classId, CancellationToken cancellationToken = default) =>
        ReadAsync(new(HttpMethod.Get, $"v1/databases/{Alias(database)}/capabilities?odataClassId={ClassId(classId)}&odataFilterTree=true"),
            value => ReadCapabilities(value, database, classId,
                includeODataFilterTree: true), cancellationToken);

    // <summary>
    // The text predicates' gate: $filter startswith/contains.
    // </summary>
    public Task<LegacyApiReadResult<DatabaseCapabilities>> GetODataTextFilterCapabilitiesAsync(
        string database, int classId, CancellationToken cancellationToken = default) =>
        ReadAsync(new(HttpMethod.Get, $"v1/databases/{Alias(database)}/capabilities?odataClassId={ClassId(classId)}&odataTextFilter=true"),
            value => ReadCapabilities(value, database, classId,
                includeODataTextFilter: true), cancellationToken);

    /// <summary>
    /// Wraps ReadClassAsync with preserveInvalidTrace off.
    /// </summary>
    public Task<LegacyApiReadResult<ClassModel>> GetClassAsync(
        string database, int classId, CancellationToken cancellationToken = default) =>
        ReadClassAsync(database, classId, cancellationToken);

    /// <summary>
    /// The class path sits under the model route. The decoder receives the requested ID so it can
    /// check the payload against it.
    /// </summary>
    private Task<LegacyApiReadResult<ClassModel>> ReadClassAsync(
        string database, int classId, CancellationToken cancellationToken,
        bool preserveInvalidTrace = false) =>
        ReadAsync(new(HttpMethod.Get, ClassTreePath(database) + "/" + ClassId(classId)),
            value => NativeReadPayload.ReadClass(value, classId), cancellationToken,
            preserveInvalidTrace);

    /// <summary>
    /// Reads the whole class tree for the alias through the native class-tree decoder.
    /// </summary>
    public Task<LegacyApiReadResult<ClassTree>> GetClassTreeAsync(string database,
        CancellationToken cancellationToken = default) =>
        ReadAsync(new(HttpMethod.Get, ClassTreePath(database)),
            value => NativeReadPayload.ReadClassTree(value), cancellationToken);

    /// <summary>
    /// Conditional read of one class. RevalidateAsync validates the ETag before sending.
    /// </summary>
    public Task<LegacyApiConditionalReadResult<ClassModel>> RevalidateClassAsync(
        string database, int classId, string etag,
        CancellationToken cancellationToken = default) =>
        RevalidateAsync(ClassTreePath(database) + "/" + ClassId(classId), etag,
            value => NativeReadPayload.ReadClass(value, classId), cancellationToken);

    /// <summary>
    /// Conditional read of the class tree, using the same ETag rules as RevalidateClassAsync.
    /// </summary>
    public Task<LegacyApiConditionalReadResult<ClassTree>> RevalidateClassTreeAsync(string database,
        string etag, CancellationToken cancellationToken = default) =>
        RevalidateAsync(ClassTreePath(database), etag,
            value => NativeReadPayload.ReadClassTree(value), cancellationToken);

    /// <summary>
    /// Reads one record by class and record ID, both formatted with the invariant culture.
    /// </summary>
    public Task<LegacyApiReadResult<LegacyRecord>> GetRecordAsync(
        string database, int classId, int recordId, CancellationToken cancellationToken = default)
    {
        // A zero record ID is refused before any request. Negative IDs are sent as they are.
        ArgumentOutOfRangeException.ThrowIfZero(recordId);
        // Invariant formatting keeps the path free of culture-specific minus signs or digit
        // groups.
        var id = recordId.ToString(CultureInfo.InvariantCulture);
        // The decoder is given the requested record ID so it can check the returned record against
        // it.
        return ReadAsync(new(HttpMethod.Get, $"v1/databases/{Alias(database)}/classes/{ClassId(classId)}/records/{id}"),
            value => NativeReadPayload.ReadRecord(value, recordId), cancellationToken);
    }

    // <summary>
    // Resolves the record related through one to four nonzero reference
    // attribute IDs, in traversal order.
    // </summary>
    public Task<LegacyApiReadResult<RelatedRecord>> GetRelatedRecordAsync(
        string database, int classId, int recordId, IReadOnlyList<int> linkAttributeIds,
        CancellationToken cancellationToken = default)
    {
        // A zero record ID is refused before any request.
        ArgumentOutOfRangeException.ThrowIfZero(recordId);
        // The link path is checked before any string is built from it.
        if (!RelatedRecord.IsValidPath(linkAttributeIds))
            throw new ArgumentException("Supply one to four nonzero attribute IDs in traversal order.",
                nameof(linkAttributeIds));
        // Formatted with the invariant culture, like the record path in GetRecordAsync.
        var id = recordId.ToString(CultureInfo.InvariantCulture);
        // Repeats the parameter once per hop, in order. For example, links [5, -7] give
        // "linkAttributeId=5&linkAttributeId=-7".
        var links = string.Join("&",
            linkAttributeIds.Select(static attributeId =>
                "linkAttributeId=" + attributeId.ToString(CultureInfo.InvariantCulture)));
        // The related-record decoder takes only the body. No requested ID is passed to it.
        return ReadAsync(new(HttpMethod.Get,
                $"v1/databases/{Alias(database)}/classes/{ClassId(classId)}/records/{id}/related?{links}"),
            value => NativeReadPayload.ReadRelatedRecord(value), cancellationToken);
    }

    /// <summary>
    /// One POST per page. The same query object is both serialized and used by ReadPage to check
    /// the page.
    /// </summary>
    public Task<LegacyApiReadResult<QueryPage>> QueryAsync(
        string database, int classId, QueryRequest query, CancellationToken cancellationToken = default)
    {
        // Validation runs before the request is built, so an invalid query sends nothing.
        ValidateQuery(query);
        // The body is serialized with the shared camelCase options. The page is checked against
        // the same query the caller supplied.
        return ReadAsync(new(HttpMethod.Post, $"v1/databases/{Alias(database)}/classes/{ClassId(classId)}/query")
            { Content = JsonContent.Create(query, options: Json) }, value => ReadPage(value, query),
            cancellationToken);
    }

    /// <summary>
    /// Not an iterator itself, so validation errors throw at the call, not at the first MoveNext.
    /// </summary>
    public IAsyncEnumerable<LegacyApiReadResult<QueryPage>> QueryPagesAsync(
        string database, int classId, QueryRequest query,
        CancellationToken cancellationToken = default)
    {
        // Checked eagerly, before the iterator is created.
        ValidateQuery(query);
        // A paging chain must start without a cursor or snapshot. The iterator adds both itself
        // after the first page.
        if (query.Cursor is not null || query.SnapshotRevision is not null)
            throw new ArgumentException("Start iteration with a fresh query.", nameof(query));
        // A JSON round trip through the same options yields a separate QueryRequest, so later
        // changes to the caller's object do not reach the iterator.
        var current = JsonSerializer.Deserialize<QueryRequest>(
            JsonSerializer.SerializeToElement(query, Json), Json)!;
        // The copy starts the cursor chain. ReadQueryPagesAsync replaces it with a new record for
        // each page.
        return ReadQueryPagesAsync(database, classId, current, cancellationToken);
    }

    /// <summary>
    /// Shared argument checks for every query entry point. Each failure throws ArgumentException
    /// naming the query, and the first failing rule decides the message.
    /// </summary>
    private static void ValidateQuery(QueryRequest query)
    {
        // Null is checked before any property is read.
        ArgumentNullException.ThrowIfNull(query);
        // A model revision is optional. When present it must be a well-formed opaque token.
        if (query.ModelRevision is not null && !OpaqueQueryToken.IsValid(query.ModelRevision))
            throw new ArgumentException("Supply a valid published model revision.", nameof(query));
        // Projection names are checked before ordering, so a bad field list is reported first.
        if (!QueryProjection.IsValid(query.Fields))
            throw new ArgumentException("Select distinct published fields by their exact names.", nameof(query));
        // Ordering must use distinct published fields with asc or desc.
        if (!query.HasValidOrdering())
            throw new ArgumentException("Order by distinct published fields using asc or desc.", nameof(query));
        // The filter rules include reverseLink depth and node budgets and relative-day time zones,
        // as the message states.
        if (!query.HasValidFilter())
            throw new ArgumentException("Use valid published conditions and nonzero reverseLink IDs. " +
                                        "A reverseLink leaves five levels and fourteen nodes for where. " +
                                        "A relative day requires a recognized time zone and a whole-second UTC instant.", nameof(query));
        // Group counting takes one to eight distinct published names and its own projection.
        if (!query.HasValidGroupCountOptions())
            throw new ArgumentException("Group counting requires one to eight distinct published names " +
                                       "and its own projection.", nameof(query));
        // Distinct checks come last.
        if (!query.HasValidDistinctOptions())
            throw new ArgumentException("A distinct query excludes record IDs and can order only by fields in its projection.", nameof(query));
    }

    /// <summary>
    /// Sends one request and turns a 200 JSON body into a typed result with its trace ID and ETag.
    /// Both the request and the response are disposed on every path.
    /// </summary>
    private async Task<LegacyApiReadResult<T>> ReadAsync<T>(HttpRequestMessage request,
        Func<JsonElement, T> decode, CancellationToken cancellationToken,
        bool preserveInvalidTrace = false)
    {
        // The using block takes ownership of the request, so callers pass a new message and never
        // reuse it.
        using (request)
        using (var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
        {
            // Only 200 counts as success. Any other status, including other 2xx codes, is mapped
            // by ReadFailureAsync.
            if (response.StatusCode != HttpStatusCode.OK)
                throw await ReadFailureAsync(response, cancellationToken).ConfigureAwait(false);
            try
            {
                // The decoder runs while the parsed document is still alive, so anything it
                // returns from the body must already be cloned.
                var value = await ReadValueAsync(response, decode, cancellationToken)
                    .ConfigureAwait(false);
                // Read after decoding. Duplicate trace headers throw InvalidOperationException,
                // which the catch below treats as an invalid response.
                var traceId = ReadTraceId(response);
                // A cancellation that arrives after decoding still discards the value.
                cancellationToken.ThrowIfCancellationRequested();
                // The ETag is returned in its header form, quotes included, so it can be passed
                // back to a Revalidate method as it is.
                return new(value, traceId, response.Headers.ETag?.ToString());
            }
            catch (Exception exception) when (
                exception is JsonException or LegacyAdapterException or InvalidOperationException)
            {
                // OData callers keep the trace ID in a LegacyApiHttpException, but only when there
                // is exactly one X-Trace-Id value. The inner exception is dropped.
                if (preserveInvalidTrace)
                    throw new LegacyApiHttpException(response.StatusCode,
                        "Invalid Legacy API OData read response.",
                        response.Headers.TryGetValues("X-Trace-Id", out var values) &&
                            values.Count() == 1 ? values.Single() : null, null);
                // The default mapping keeps the decode failure as the inner exception and the 200
                // status code.
                throw new HttpRequestException("Invalid Legacy API read response.", exception,
                    response.StatusCode);
            }
        }
    }

    /// <summary>
    /// Conditional GET: a 304 returns no value and keeps an ETag, and a 200 is decoded like
    /// ReadAsync.
    /// </summary>
    private async Task<LegacyApiConditionalReadResult<T>> RevalidateAsync<T>(string path,
        string etag, Func<JsonElement, T> decode, CancellationToken cancellationToken)
        where T : class
    {
        // The ETag must parse as one entity tag and contain only quoted, visible single-byte
        // characters. For example, "*" is refused.
        if (!EntityTagHeaderValue.TryParse(etag, out var candidate) || !IsConcreteTag(candidate))
            throw new ArgumentException("Use one concrete native ETag.", nameof(etag));
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        // Only the validated candidate is sent, never the caller's raw string.
        request.Headers.IfNoneMatch.Add(candidate);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Not Modified is handled before the generic status mapping, because it is a success here.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            // A Content-Length that is unknown or nonzero is refused, so a 304 must state an empty
            // body.
            if (response.Content != null && response.Content.Headers.ContentLength != 0)
                throw new HttpRequestException("The native 304 response must not contain a body.",
                    null, response.StatusCode);
            // The value is null. The response's ETag is preferred, otherwise the caller's is
            // echoed.
            return new LegacyApiConditionalReadResult<T>(
                HttpStatusCode.NotModified, null,
                ReadTraceId(response), response.Headers.ETag?.ToString() ?? etag);
        }
        // Any status other than 304 or 200 becomes a mapped failure.
        if (response.StatusCode != HttpStatusCode.OK)
            throw await ReadFailureAsync(response, cancellationToken).ConfigureAwait(false);
        try
        {
            var value = await ReadValueAsync(response, decode, cancellationToken)
                .ConfigureAwait(false);
            var traceId = ReadTraceId(response);
            cancellationToken.ThrowIfCancellationRequested();
            return new LegacyApiConditionalReadResult<T>(
                HttpStatusCode.OK, value,
                traceId, response.Headers.ETag?.ToString());
        }
        catch (Exception exception) when (
            exception is JsonException or LegacyAdapterException or InvalidOperationException)
        {
            // Decode failures keep their cause as the inner exception and the response status.
            throw new HttpRequestException("Invalid Legacy API read response.", exception,
                response.StatusCode);
        }
    }

    /// <summary>
    /// Accepts a tag that is wrapped in double quotes and whose inner characters are all visible
    /// single-byte characters.
    /// </summary>
    private static bool IsConcreteTag(EntityTagHeaderValue tag)
    {
        // Tag holds the quoted form, so the quotes are checked directly.
        var value = tag.Tag.AsSpan();
        // At least the two quotes. An empty tag written as two quote marks passes.
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"') return false;
        foreach (var character in value[1..^1])
            if (character is <= ' ' or > (char)255 or '"' or (char)127) return false;
        return true;
    }

    /// <summary>
    /// Returns the X-Trace-Id value when there is exactly one. No header gives null, and two or
    /// more make SingleOrDefault throw InvalidOperationException.
    /// </summary>
    private static string? ReadTraceId(HttpResponseMessage response) =>
        response.Headers.TryGetValues("X-Trace-Id", out var values) &&
        values.SingleOrDefault() is { } traceId ? traceId : null;

    /// <summary>
    /// Parses a JSON body, checks its media type, and hands the root to the decoder.
    /// </summary>
    private static async Task<T> ReadValueAsync<T>(
        HttpResponseMessage response, Func<JsonElement, T> decode,
        CancellationToken cancellationToken)
    {
        // The document is disposed when this method returns, which is why decoders that keep
        // elements clone them.
        using var body = await ReadBodyAsync(response, MediaTypeNames.Application.Json,
            cancellationToken).ConfigureAwait(false);
        // The decoder's exceptions pass through to the caller's catch unchanged.
        return decode(body.RootElement);
    }

    /// <summary>
    /// Decodes a capabilities body and checks it against what was asked: same database, current
    /// contract, a defined database version, consistent statuses, and an operation map that holds
    /// exactly the requested OData sets.
    /// </summary>
    private static DatabaseCapabilities ReadCapabilities(
        JsonElement value, string database, int? odataClassId = null,
        bool includeODataOptions = false, bool includeODataFilter = false,
        bool includeODataFilterTree = false,
        bool includeODataTextFilter = false)
    {
        // A JSON null body deserializes to null and is refused as invalid.
        var decoded = JsonSerializer.Deserialize<DatabaseCapabilities>(value, Json)
            ?? throw NativeReadPayload.InvalidResponse();
        // The descriptor rebuilds the adapter's view from the decoded statuses, so the consistency
        // checks and the operation catalog work on the same values.
        var descriptor = new AdapterDescriptor(
            decoded.AdapterContractVersion, decoded.AdapterVersion, decoded.DbVersion, decoded.Status)
        {
            MetadataStatus = decoded.MetadataStatus, ClassTreeStatus = decoded.ClassTreeStatus,
            QueryOrderingStatus = decoded.QueryOrderingStatus,
            QueryStartsWithStatus = decoded.QueryStartsWithStatus,
            QueryContainsStatus = decoded.QueryContainsStatus,
            QueryNullFilterStatus = decoded.QueryNullFilterStatus,
            QueryConditionTreeStatus = decoded.QueryConditionTreeStatus,
            QueryEqualityStatus = decoded.QueryEqualityStatus,
            QueryRangeStatus = decoded.QueryRangeStatus,
            QueryReferenceEqualityStatus = decoded.QueryReferenceEqualityStatus,
            QueryTemporalComparisonStatus = decoded.QueryTemporalComparisonStatus,
            QueryRecordIdsStatus = decoded.QueryRecordIdsStatus,
            ReadRecordStatus = decoded.ReadRecordStatus,
            QueryGroupCountStatus = decoded.QueryGroupCountStatus,
            QueryGroupAggregatesStatus = decoded.QueryGroupAggregatesStatus,
            QueryGroupOrderingStatus = decoded.QueryGroupOrderingStatus,
            QueryDistinctStatus = decoded.QueryDistinctStatus,
            QueryTotalCountStatus = decoded.QueryTotalCountStatus,
            QueryNativeProjectionStatus = decoded.QueryNativeProjectionStatus
        };
        // Database names compare ordinally. A blank adapter version or an undefined database
        // version invalidates the whole response.
        if (!string.Equals(decoded.Database, database, StringComparison.Ordinal) ||
            descriptor.ContractVersion != ILegasyAdapter.CurrentContractVersion ||
            string.IsNullOrWhiteSpace(descriptor.AdapterVersion) ||
            !Enum.IsDefined(descriptor.DbVersion) || !descriptor.HasValidCapabilities())
            throw NativeReadPayload.InvalidResponse();
        // A requested class is echoed exactly; without one the property is
        // absent. Only a probed class requires the operation map.
        if (decoded.ODataClassId != odataClassId ||
            value.TryGetProperty("odataClassId", out _) != odataClassId.HasValue)
            throw NativeReadPayload.InvalidResponse();
        // Presence is tested on the raw JSON, so an explicit null still counts as present and is
        // then refused by ValidateOperations.
        if (value.TryGetProperty("operations", out var operations))
            ValidateOperations(operations, decoded.Operations, descriptor,
                odataClassId.HasValue, includeODataOptions, includeODataFilter,
                includeODataFilterTree, includeODataTextFilter);
        else if (odataClassId.HasValue)
            throw NativeReadPayload.InvalidResponse();
        // The decoded object is returned as it is, once every check has passed.
        return decoded;
    }

    // <summary>
    // The single /capabilities operation catalog: descriptor rows plus
    // transport gate rows, each with a status that matches the descriptor and
    // an optional numeric retry hint, and only the opt-in sets requested.
    // </summary>
    private static void ValidateOperations(JsonElement json,
        IReadOnlyDictionary<string, OperationCapability>? operations,
        AdapterDescriptor descriptor, bool odata, bool includeODataOptions,
        bool includeODataFilter, bool includeODataFilterTree,
        bool includeODataTextFilter)
    {
        // The expected descriptor rows and transport rows are both derived from the same
        // descriptor the response described.
        var descriptorOperations = OperationCapabilityCatalog.DescriptorOperations(descriptor);
        var transportOperations = OperationCapabilityCatalog.TransportOperations(descriptor);
        // Reached only when the raw JSON has an operations property that deserialized to null.
        if (operations is null)
            throw NativeReadPayload.InvalidResponse();
        // Either options row marks the options set as present. The count check below then demands
        // both.
        var containsODataOptions = operations.ContainsKey("getODataRecords.ordering") ||
                                      operations.ContainsKey("getODataRecords.totalCount");
        // The filter set counts as present if any one of its operations appears.
        var containsODataFilters = OperationCapabilityCatalog.ODataFilters
            .Any(filter => operations.ContainsKey(filter.Operation));
        var containsODataFilterTree = operations.ContainsKey("getODataRecords.filterTree");
        // Likewise, any one text-filter operation marks that set as present.
        var containsODataTextFilters = OperationCapabilityCatalog.ODataTextFilters
            .Any(filter => operations.ContainsKey(filter.Operation));
        // An unrequested set is refused outright, and the map's size must equal exactly the rows
        // expected. For example, a non-OData probe must hold only descriptor plus transport rows,
        // and an OData probe with options adds its base set plus two.
        if (containsODataOptions && !includeODataOptions || containsODataFilters && !includeODataFilter ||
            containsODataFilterTree && !includeODataFilterTree ||
            containsODataTextFilters && !includeODataTextFilter ||
            operations.Count != descriptorOperations.Count + transportOperations.Count +
                (odata ? OperationCapabilityCatalog.ODataOperations.Count + (containsODataOptions ? 2 : 0) +
                    (containsODataFilters ? OperationCapabilityCatalog.ODataFilters.Count : 0) +
                    (containsODataFilterTree ? 1 : 0) +
                    (containsODataTextFilters ? OperationCapabilityCatalog.ODataTextFilters.Count : 0) : 0))
            throw NativeReadPayload.InvalidResponse();
        // Checks one row's decoded status and its raw JSON spelling. Optional transport gates may
        // instead report the status that matches null.
        void Require(string operation, LegacyCapabilityStatus? status,
            bool optionalTransportGate = false)
        {
            // A missing row, a null row, or a status mismatch fails. For optional gates, the
            // mismatch is forgiven only when the row matches the null status.
            if (!operations.TryGetValue(operation, out var capability) || capability is null ||
                !capability.Matches(status) &&
                (!optionalTransportGate || !capability.Matches(null)))
                throw NativeReadPayload.InvalidResponse();
            // The raw JSON is checked as well, so the wire spelling must be the status's JSON
            // name, such as "portable", or "migration-required" for MigrationRequired. A retry
            // hint, when present, must be a JSON number.
            var operationProperty = json.GetProperty(operation);
            // GetProperty throws KeyNotFoundException if the raw object lacks "status".
            var statusProperty = operationProperty.GetProperty("status");
            // MigrationRequired is spelled with a hyphen on the wire. Every other status uses its
            // serialized JSON name.
            var expectedStatus = capability.Status == LegacyCapabilityStatus.MigrationRequired
                ? "migration-required"
                : JsonSerializer.SerializeToElement(capability.Status, Json).GetString();
            // The wire status must be that exact string, and a retry hint, when present, must be a
            // JSON number. For example, "retryAfterSeconds": "5" fails.
            if (statusProperty.ValueKind != JsonValueKind.String ||
                !statusProperty.ValueEquals(expectedStatus) ||
                operationProperty.TryGetProperty("retryAfterSeconds", out var retryAfter) &&
                retryAfter.ValueKind != JsonValueKind.Number)
                throw NativeReadPayload.InvalidResponse();
        }
        // Descriptor rows must match the descriptor exactly.
        foreach (var (operation, status) in descriptorOperations)
            Require(operation, status);
        // Transport rows may also report the null-matching status.
        foreach (var (operation, status) in transportOperations)
            Require(operation, status, optionalTransportGate: true);
        if (odata)
        {
            // Records reads count as supported only when the row is Portable. Portable reads then
            // also require the record-ID status, an Available or EvaluatedQueryOnly adapter, and
            // metadata of one of those two statuses.
            var recordsOperation = operations.GetValueOrDefault("getODataRecords");
            // A missing row gives a null status, which counts as unsupported here.
            var supportsODataReads = recordsOperation?.Status == LegacyCapabilityStatus.Portable;
            // Portable Records reads are consistent only with a record-ID status and with both the
            // adapter and metadata statuses being Available or EvaluatedQueryOnly.
            if (supportsODataReads &&
                (descriptor.QueryRecordIdsStatus is null ||
                 descriptor.Status is not (LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly) ||
                 descriptor.EffectiveMetadataStatus is not (LegacyCapabilityStatus.Available or LegacyCapabilityStatus.EvaluatedQueryOnly)))
                throw NativeReadPayload.InvalidResponse();
            // Each base OData row must be Portable when reads are supported, and must match the
            // null status otherwise.
            foreach (var operation in OperationCapabilityCatalog.ODataOperations)
                Require(operation, supportsODataReads ? LegacyCapabilityStatus.Portable : null);
            // Option rows mirror the ordering and total-count statuses, but only when reads are
            // supported.
            if (containsODataOptions)
            {
                Require("getODataRecords.ordering",
                    supportsODataReads ? descriptor.QueryOrderingStatus : null, optionalTransportGate: true);
                Require("getODataRecords.totalCount",
                    supportsODataReads ? descriptor.QueryTotalCountStatus : null, optionalTransportGate: true);
            }
            // Filter rows mirror the equality, range and null-filter statuses of the descriptor.
            if (containsODataFilters)
            {
                Require("getODataRecords.filterEquality",
                    supportsODataReads ? descriptor.QueryEqualityStatus : null, optionalTransportGate: true);
                Require("getODataRecords.filterRange",
                    supportsODataReads ? descriptor.QueryRangeStatus : null, optionalTransportGate: true);
                Require("getODataRecords.filterNull",
                    supportsODataReads ? descriptor.QueryNullFilterStatus : null, optionalTransportGate: true);
            }
            // The tree gate is Portable only when reads are supported and at least one condition
            // kind has a status.
            if (containsODataFilterTree)
                Require("getODataRecords.filterTree",
                    supportsODataReads &&
                    (descriptor.QueryConditionTreeStatus is not null ||
                     descriptor.QueryEqualityStatus is not null ||
                     descriptor.QueryRangeStatus is not null ||
                     descriptor.QueryNullFilterStatus is not null)
                        ? LegacyCapabilityStatus.Portable : null,
                    optionalTransportGate: true);
            // Text filter rows mirror the starts-with and contains statuses.
            if (containsODataTextFilters)
            {
                Require("getODataRecords.filterStartsWith",
                    supportsODataReads ? descriptor.QueryStartsWithStatus : null,
                    optionalTransportGate: true);
                Require("getODataRecords.filterContains",
                    supportsODataReads ? descriptor.QueryContainsStatus : null,
                    optionalTransportGate: true);
            }
        }
        // A filtered reverse link cannot be offered while the plain reverse link is Unavailable.
        if (operations["queryClassRecords.filteredReverseLink"].Status is
                not LegacyCapabilityStatus.Unavailable &&
            operations["queryClassRecords.reverseLink"].Status is
                LegacyCapabilityStatus.Unavailable)
            throw NativeReadPayload.InvalidResponse();
    }

    /// <summary>
    /// Checks a decoded page against the query that produced it.
    /// </summary>
    private static QueryPage ReadPage(JsonElement value, QueryRequest query)
    {
        // Decoding is done by the native payload reader. The checks below cover paging
        // consistency.
        var page = NativeReadPayload.ReadQueryPage(value, query);
        // Refuses more rows than requested, an invalid snapshot token, a snapshot that drifted
        // from a pinned one, a bad or repeated cursor, a projection mismatch, and a total count
        // that does not fit the query.
        if (page.Rows.Count > query.PageSize ||
            !OpaqueQueryToken.IsValid(page.SnapshotRevision) ||
            query.SnapshotRevision is not null && page.SnapshotRevision != query.SnapshotRevision ||
            page.NextCursor is not null && (
                !OpaqueQueryToken.IsValid(page.NextCursor) || page.NextCursor == query.Cursor) ||
            !QueryProjection.Matches(query.GroupCountBy ?? query.Fields, page) ||
            !page.HasExpectedTotalCount(query))
            throw NativeReadPayload.InvalidResponse();
        return page;
    }

    /// <summary>
    /// Builds the exception for a non-200 response: a LegacyApiRequestException when a well-formed
    /// problem body is present, otherwise a generic LegacyApiHttpException.
    /// </summary>
    private static async Task<HttpRequestException> ReadFailureAsync(
        HttpResponseMessage response, CancellationToken token)
    {
        // Read without header validation. Multiple values come back joined by ToString.
        var retryAfter = response.Headers.NonValidated.TryGetValues("Retry-After", out var values)
            ? values.ToString() : null;
        try
        {
            // A different media type makes ReadBodyAsync throw JsonException, which drops through
            // to the generic exception.
            using var body = await ReadBodyAsync(response, "application/problem+json", token).ConfigureAwait(false);
            // The problem's Status must equal the HTTP status, and every violation, when present,
            // needs a valid JSON Pointer and a message. Otherwise the generic exception is used.
            if (JsonSerializer.Deserialize<Problem>(body.RootElement, Json) is { Status: var code } problem &&
                code == (int)response.StatusCode && !string.IsNullOrWhiteSpace(problem.Code) &&
                !string.IsNullOrWhiteSpace(problem.TraceId) &&
                (problem.Violations is null || problem.Violations.All(static violation =>
                    violation is not null && IsJsonPointer(violation.Pointer) &&
                    !string.IsNullOrWhiteSpace(violation.Message))))
                return new LegacyApiRequestException(response.StatusCode, problem.Code, problem.TraceId,
                    problem.Retryable, problem.Violations, retryAfter)
                    { Type = problem.Type, Title = problem.Title, Detail = problem.Detail, Instance = problem.Instance };
        }
        catch (JsonException)
        {
        }
        // The trace ID is kept only when the header has exactly one value.
        var traceId = response.Headers.NonValidated.TryGetValues("X-Trace-Id", out var traceValues) && traceValues.Count == 1
            ? traceValues.ToString() : null;
        // The message carries the numeric status, for example "HTTP 503".
        return new LegacyApiHttpException(response.StatusCode,
            $"Legacy API request failed with HTTP {(int)response.StatusCode}.", traceId, retryAfter);
    }

    /// <summary>
    /// Accepts an RFC 6901 JSON Pointer: empty, or starting with '/', with each '~' followed by '0'
    /// or '1'.
    /// </summary>
    private static bool IsJsonPointer(string? pointer)
    {
        // The empty string is allowed and points at the whole document.
        if (pointer is null || pointer.Length > 0 && pointer[0] != '/')
            return false;
        // The search resumes two characters on, after the escape pair. For example, "/a~1b"
        // passes, while "/a~2" and "/a~" fail.
        for (var index = pointer.IndexOf('~'); index >= 0; index = pointer.IndexOf('~', index + 2))
            if (index + 1 == pointer.Length || pointer[index + 1] is not ('0' or '1'))
                return false;
        return true;
    }

    /// <summary>
    /// Opens a JSON body only when the declared media type matches.
    /// </summary>
    private static async Task<JsonDocument> ReadBodyAsync(
        HttpResponseMessage response, string mediaType, CancellationToken cancellationToken)
    {
        // MediaType excludes parameters such as charset and is compared case-insensitively. A
        // mismatch is raised as JsonException, so callers treat it like a malformed payload.
        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, mediaType,
            StringComparison.OrdinalIgnoreCase)) throw new JsonException("Unexpected Legacy API content type.");
        // The stream is disposed once parsing finishes. The returned document then belongs to the
        // caller.
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the alias unchanged after the alias check, so it can be used inline when building
    /// paths.
    /// </summary>
    private static string Alias(string database)
    {
        if (!LegacyDatabaseAlias.IsValid(database))
            throw new ArgumentException("Use a configured database alias.", nameof(database));
        return database;
    }

    /// <summary>
    /// The model route differs from the data routes; both run through Alias.
    /// </summary>
    private static string ClassTreePath(string database) =>
        "v1/model/databases/" + Alias(database) + "/classes";

    // <summary>Zero is never a valid class ID.</summary>
    private static string ClassId(int classId)
    {
        // Negative IDs are accepted and formatted with the invariant culture, for example "-5".
        ArgumentOutOfRangeException.ThrowIfZero(classId);
        return classId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Opens the pinned publication's FormView through this client's native
    /// query operation.
    /// </summary>
    public Task<PublishedFormViewOpenResult> OpenFormViewAsync(
        PublishedFormViewOpening opening,
        CancellationToken cancellationToken = default) =>
        PublishedFormView.OpenAsync(opening,
            new PublishedFormViewReader(async (read, token) =>
                (await QueryAsync(read.Database, read.ClassId, read.Query, token)
                    .ConfigureAwait(false)).Value), cancellationToken);

    public async Task<NamedQueryResult> ExecuteNamedQueryAsync(
        string database,
        NamedQueryCatalog catalog,
        SavedFilterPublication publication,
        string queryId,
        int version,
        IReadOnlyList<NamedQueryArgument> arguments,
        CancellationToken cancellationToken = default)
    {
        // Checked before binding, so a cancelled call does not bind anything.
        cancellationToken.ThrowIfCancellationRequested();
        // Binding errors throw before any HTTP request.
        var binding = BindNamedQuery(database, catalog, publication, queryId, version, arguments);
        // The result starts empty and plans its own first page.
        var result = binding.StartResult();
        // Pages are read until the result plans no further page.
        while (result.NextPage is { } plan)
        {
            // Each plan supplies its own class and request. Empty pages that still carry a cursor
            // are refused inside the helper.
            var read = await ReadNamedQueryPageAsync(database, plan, cancellationToken)
                .ConfigureAwait(false);
            // AppendPage returns either a new result or a diagnostic. The trace ID of the page
            // that failed is attached.
            var append = result.AppendPage(plan, read.Value);
            result = append.Result ?? throw new NamedQueryResultException(
                append.Diagnostic, read.TraceId);
        }
        // A cancellation after the last page still prevents the result from being returned.
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    public IAsyncEnumerable<NamedQueryReadPage> ReadNamedQueryPagesAsync(
        string database,
        NamedQueryCatalog catalog,
        SavedFilterPublication publication,
        string queryId,
        int version,
        IReadOnlyList<NamedQueryArgument> arguments,
        CancellationToken cancellationToken = default)
    {
        // Binding runs eagerly, so binding errors surface at the call, not at the first iteration.
        var binding = BindNamedQuery(
            database, catalog, publication, queryId, version, arguments);
        // The returned sequence reads pages only as it is enumerated.
        return EnumerateNamedQueryPagesAsync(database, binding, cancellationToken);
    }

    private static NamedQueryBinding BindNamedQuery(
        string database,
        NamedQueryCatalog catalog,
        SavedFilterPublication publication,
        string queryId,
        int version,
        IReadOnlyList<NamedQueryArgument> arguments)
    {
        // Called for its validation only.
        Alias(database);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(publication);
        // The catalog must belong to the requested database. Any difference is reported as a
        // model-context mismatch.
        if (catalog.Database != database)
            throw new NamedQueryBindingException(new NamedQueryDiagnostic(
                NamedQueryIssue.ModelContextMismatch));
        // The catalog resolves the query ID and version against the publication and the arguments.
        var binding = catalog.Bind(queryId, version, publication, arguments);
        // A binding that carries a diagnostic is refused, even if other members are set.
        if (binding.Diagnostic is { } diagnostic)
            throw new NamedQueryBindingException(diagnostic);
        return binding;
    }

    private async Task<LegacyApiReadResult<QueryPage>> ReadNamedQueryPageAsync(
        string database,
        NamedQueryPagePlan plan,
        CancellationToken cancellationToken)
    {
        // Checked before each page request.
        cancellationToken.ThrowIfCancellationRequested();
        // Named-query pages go through the regular query path, so validation and page checks apply
        // to them as well.
        var read = await QueryAsync(
                database, plan.Scope.ClassId, plan.Request, cancellationToken)
            .ConfigureAwait(false);
        // A cursor on an empty page would make no progress, so it is refused with the trace ID.
        if (read.Value.NextCursor is not null && read.Value.Rows.Count == 0)
            throw new NamedQueryResultException(new NamedQueryResultDiagnostic(
                NamedQueryPageIssue.IncompatibleResult, "Rows"), read.TraceId);
        return read;
    }

    /// <summary>
    /// Obtains the read-only OData service document.
    /// </summary>
    public Task<LegacyApiReadResult<JsonElement>> GetODataServiceAsync(
        string database, int classId, CancellationToken cancellationToken = default) =>
        ReadODataServiceAsync(database, classId, cancellationToken);

    /// <summary>
    /// The body is cloned because the parsed document is disposed once decoding returns.
    /// </summary>
    private Task<LegacyApiReadResult<JsonElement>> ReadODataServiceAsync(
        string database, int classId, CancellationToken cancellationToken,
        bool preserveInvalidTrace = false) =>
        ReadAsync(new(HttpMethod.Get, ODataRoot(database, classId)),
            static body => body.Clone(), cancellationToken, preserveInvalidTrace);

    /// <summary>
    /// Obtains the read-only OData metadata document and the response ETag.
    /// </summary>
    public async Task<LegacyApiReadResult<string>> GetODataMetadataAsync(
        string database, int classId, CancellationToken cancellationToken = default)
    {
        // Metadata is the "$metadata" segment under the OData root, read as text instead of JSON.
        using var request = new HttpRequestMessage(HttpMethod.Get, ODataRoot(database, classId) + "$metadata");
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Failures map through the same problem-body logic as JSON reads.
        if (response.StatusCode != HttpStatusCode.OK)
            throw await ReadFailureAsync(response, cancellationToken).ConfigureAwait(false);
        // The media type must be exactly "application/xml". Unlike JSON reads, this comparison is
        // case-sensitive.
        if (response.Content.Headers.ContentType?.MediaType != "application/xml")
            throw new HttpRequestException("Invalid Legacy API OData metadata response.", null,
                response.StatusCode);
        // The whole XML text is returned unparsed. ValidateBiCsdl parses it for BI reads.
        var value = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Takes the single trace value. SingleOrDefault throws InvalidOperationException when the
        // header repeats.
        var traceId = response.Headers.TryGetValues("X-Trace-Id", out var traceValues)
            ? traceValues.SingleOrDefault() : null;
        // The ETag is passed on in its header form.
        return new LegacyApiReadResult<string>(value, traceId, response.Headers.ETag?.ToString());
    }

    /// <summary>
    /// Obtains the native Records projection without ordering or a total
    /// count.
    /// </summary>
    public Task<LegacyApiReadResult<ODataRecordsPage>> GetODataRecordsAsync(
        string database, int classId,
        int? top = null, string? select = null,
        CancellationToken cancellationToken = default) =>
        GetODataRecordsAsync(database, classId, top, select, null, null, cancellationToken);

    /// <summary>
    /// Obtains the native $orderby/$count Records projection.
    /// </summary>
    public Task<LegacyApiReadResult<ODataRecordsPage>> GetODataRecordsAsync(
        string database, int classId,
        int? top, string? select, string? orderBy, bool? count,
        CancellationToken cancellationToken = default) =>
        RequestODataRecordsAsync(database, classId, top, select, orderBy, count,
            filter: null, cancellationToken);

    /// <summary>
    /// Obtains an adapter-filtered $orderby/$count/$filter Records projection.
    /// The filter expression is limited to 256 characters.
    /// </summary>
    public Task<LegacyApiReadResult<ODataRecordsPage>> GetFilteredODataRecordsAsync(
        string database, int classId, string filter,
        int? top = null, string? select = null, string? orderBy = null,
        bool? count = null, CancellationToken cancellationToken = default)
    {
        // A null filter is refused before its length is checked.
        ArgumentNullException.ThrowIfNull(filter);
        // The filter must hold 1 to 256 characters. It is not parsed here.
        if (filter.Length is < 1 or > 256)
            throw new ArgumentException("Use a published filter expression of at most 256 characters.",
                nameof(filter));
        // The filter is escaped later when the query string is built.
        return RequestODataRecordsAsync(database, classId, top, select, orderBy, count,
            filter, cancellationToken);
    }

    /// <summary>
    /// Checks the OData option arguments and builds the query string.
    /// </summary>
    private Task<LegacyApiReadResult<ODataRecordsPage>> RequestODataRecordsAsync(
        string database, int classId, int? top, string? select, string? orderBy,
        bool? count, string? filter, CancellationToken cancellationToken)
    {
        // $top, when given, must be from 0 to 1000.
        if (top is < 0 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(top));
        // $select, when given, must be 1 to 511 characters.
        if (select is { Length: > 511 or 0 })
            throw new ArgumentException("Use * or 1–32 exact property names from CSDL.", nameof(select));
        // $orderby, when given, must be 1 to 128 characters.
        if (orderBy is { Length: > 128 or 0 })
            throw new ArgumentException("Use up to four distinct sortable CSDL property names.", nameof(orderBy));
        // The Records collection under the class's OData root.
        var path = ODataRoot(database, classId) + "Records";
        var options = new List<string>(5);
        // Options are added in a fixed order. For example, top 10 with count true gives
        // "?$top=10&$count=true".
        if (top is { } topRows) options.Add("$top=" + topRows.ToString(CultureInfo.InvariantCulture));
        // Values are escaped with Uri.EscapeDataString, so "AttrP1,AttrP2" becomes
        // "AttrP1%2CAttrP2".
        if (select is not null) options.Add("$select=" + Uri.EscapeDataString(select));
        if (orderBy is not null) options.Add("$orderby=" + Uri.EscapeDataString(orderBy));
        // The count flag is written explicitly as true or false.
        if (count is not null) options.Add(count.Value ? "$count=true" : "$count=false");
        if (filter is not null) options.Add("$filter=" + Uri.EscapeDataString(filter));
        // Without query options the plain Records path is requested; a count
        // annotation is expected only when one was asked for.
        return ReadODataRecordsAsync(path,
            options.Count == 0 ? "" : "?" + string.Join("&", options),
            count ?? false, cancellationToken);
    }

    /// <summary>
    /// Continues a Records page with one exact native next link issued by
    /// that collection.
    /// </summary>
    public Task<LegacyApiReadResult<ODataRecordsPage>> ContinueODataRecordsAsync(
        string database, int classId, string nextLink,
        CancellationToken cancellationToken = default)
    {
        // The continuation must address the same class's Records path that issued it.
        var path = ODataRoot(database, classId) + "Records";
        // Next links carry an absolute path, which depends on the client's BaseAddress.
        var absolutePath = GetODataAbsolutePath(path);
        // Only an unmodified "$skiptoken" link for this exact collection is accepted.
        if (!IsODataNextLink(absolutePath, nextLink))
            throw new ArgumentException("Use the unmodified next link for this Records collection.", nameof(nextLink));
        // The remainder after the path is "?$skiptoken=..." and is appended to the relative path.
        // A null count expectation neither requires nor forbids a count annotation.
        return ReadODataRecordsAsync(path, nextLink.Substring(absolutePath.Length),
            null, cancellationToken);
    }

    /// <summary>
    /// The identity projection returns the decoded page as it is.
    /// </summary>
    private Task<LegacyApiReadResult<ODataRecordsPage>> ReadODataRecordsAsync(
        string path, string options, bool? expectCount, CancellationToken cancellationToken) =>
        ReadODataRecordsAsync(path, options, expectCount, static (page, _) => page,
            cancellationToken);

    // <summary>
    // Decodes a native Records page and lets <paramref name="project"/> turn it
    // into the public result. The collection context, records, continuation,
    // count annotation and, for typed BI reads, duplicate properties are
    // checked here once.
    // </summary>
    private Task<LegacyApiReadResult<T>> ReadODataRecordsAsync<T>(string path, string options,
        bool? expectCount, Func<ODataRecordsPage, string, T> project,
        CancellationToken cancellationToken, bool typedBi = false)
    {
        // Computed before sending, so a missing BaseAddress throws before any request.
        var absolutePath = GetODataAbsolutePath(path);
        // The lambda runs while the document is alive. Every element it keeps is cloned.
        return ReadAsync(new(HttpMethod.Get, path + options), body =>
        {
            // For example, with the base address at the server root, database "db1" and class 7,
            // the context must be "/v1/databases/db1/odata/classes/7/$metadata#Records".
            var expectedContext = absolutePath[..^"Records".Length] + "$metadata#Records";
            // The context must equal the plain form or the plain form followed by "(". The value
            // must be an array of at most 50 records.
            if (body.ValueKind != JsonValueKind.Object ||
                !body.TryGetProperty("@odata.context", out var contextValue) ||
                contextValue.ValueKind != JsonValueKind.String ||
                contextValue.GetString() != expectedContext &&
                !contextValue.GetString()!.StartsWith(expectedContext + "(", StringComparison.Ordinal) ||
                !body.TryGetProperty("value", out var records) || records.ValueKind != JsonValueKind.Array ||
                records.GetArrayLength() > 50)
                throw new JsonException("Invalid OData collection.");
            // Kept, so projections such as ReadBiPageAsync can check the exact context.
            var context = contextValue.GetString()!;
            // ToArray forces every row to be checked and cloned before the document is disposed.
            var rows = records.EnumerateArray().Select(row =>
            {
                // Each record needs a nonzero RecordId that fits in 32 bits.
                if (row.ValueKind != JsonValueKind.Object ||
                    !row.TryGetProperty("RecordId", out var id) || id.ValueKind != JsonValueKind.Number ||
                    !id.TryGetInt32(out var recordId) || recordId == 0)
                    throw new JsonException("Invalid OData record.");
                return row.Clone();
            }).ToArray();
            // The native next link is validated before count state: a native
            // count must exceed the page size whenever a next link is present.
            string? nextLink = null;
            // A next link must be a string, needs a non-empty page, and must pass the skiptoken
            // format check.
            if (body.TryGetProperty("@odata.nextLink", out var nextValue))
            {
                nextLink = nextValue.ValueKind == JsonValueKind.String
                    ? nextValue.GetString() : null;
                if (rows.Length == 0 || !IsODataNextLink(absolutePath, nextLink))
                    throw new JsonException("Invalid OData continuation.");
            }
            // Stays null when there is no annotation.
            long? totalCount = null;
            // The count must be a string of plain decimal digits, written canonically. For
            // example, "007" and "+5" fail. It must not be below the page's rows, and must exceed
            // them when a next link is present.
            if (body.TryGetProperty("@odata.count", out var countValue))
            {
                var rawCount = countValue.ValueKind == JsonValueKind.String
                    ? countValue.GetString() : null;
                if (!long.TryParse(rawCount, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var count) || count < rows.Length ||
                    nextLink is not null && count == rows.Length ||
                    rawCount != count.ToString(CultureInfo.InvariantCulture))
                    throw new JsonException("Invalid OData count.");
                totalCount = count;
            }
            // When a count was asked for, it must appear; when $count=false was sent, it must be
            // absent.
            if (expectCount is { } requested && requested != (totalCount is not null))
                throw new JsonException("Unexpected OData count annotation.");
            // BI reads also refuse a top-level property name that repeats.
            if (typedBi && body.EnumerateObject().Select(static property => property.Name)
                .Distinct(StringComparer.Ordinal).Count() != body.EnumerateObject().Count())
                throw new JsonException("Duplicate OData collection property.");
            // The projection gets the checked page and its exact context.
            return project(new(rows, nextLink) { TotalCount = totalCount }, context);
        }, cancellationToken, typedBi);
    }

    /// <summary>
    /// Resolves a relative path against BaseAddress and returns only the absolute path part.
    /// </summary>
    private string GetODataAbsolutePath(string path) =>
        new Uri(http.BaseAddress ?? throw new InvalidOperationException(
            "Set the Legacy API base address on the HTTP client."), path).AbsolutePath;

    /// <summary>
    /// Accepts a next link only when it is exactly this path, then "?$skiptoken=", then a non-empty
    /// token of ASCII letters, digits, '-' and '_'.
    /// </summary>
    private static bool IsODataNextLink(string path, string? link)
    {
        // The prefix is matched ordinally and case-sensitively.
        if (link is null || !link.StartsWith(path + "?$skiptoken=", StringComparison.Ordinal)) return false;
        var token = link.AsSpan(path.Length + "?$skiptoken=".Length);
        // The token plus the "?$skiptoken=" literal may not exceed 7000 characters.
        if (token.IsEmpty || token.Length + "?$skiptoken=".Length > 7000) return false;
        foreach (var value in token)
            if (!char.IsAsciiLetterOrDigit(value) && value is not ('-' or '_')) return false;
        return true;
    }

    /// <summary>
    /// The trailing slash lets callers append "Records" or "$metadata" directly.
    /// </summary>
    private static string ODataRoot(string database, int classId) =>
        $"v1/databases/{Alias(database)}/odata/classes/{ClassId(classId)}/";

    /// <summary>
    /// Reads a bounded business-intelligence window of at most
    /// <paramref name="maxPages"/> (1 to 20) native OData Records pages for one
    /// published class and returns typed records in native server order.
    ///
    /// Discovery runs through the capabilities probe, the service document,
    /// the CSDL metadata and the class model. Every property other than
    /// RecordId is named Attr plus N or P and the absolute attribute ID.
    /// Any response that breaks the discovered contract throws; a partial set
    /// of records is never returned. When Records reads are not portable, the
    /// result reports the capabilities as unavailable.
    /// </summary>
    public async Task<ODataBiReadResult> ReadBiPagesAsync(
        string database, int classId, int maxPages = 2,
        CancellationToken cancellationToken = default)
    {
        // The budget is checked before any request.
        CheckBiBudget(maxPages);
        cancellationToken.ThrowIfCancellationRequested();
        // The OData capability probe keeps trace IDs on invalid payloads, so BI failures stay
        // traceable.
        var capabilitiesResult = await ReadODataCapabilitiesAsync(
            database, classId, cancellationToken, preserveInvalidTrace: true).ConfigureAwait(false);
        // Capture an immutable copy of the operation map.
        var capabilities = capabilitiesResult with
        {
            Value = capabilitiesResult.Value with
            {
                Operations = new ReadOnlyDictionary<string, OperationCapability>(
                    new Dictionary<string, OperationCapability>(
                        capabilitiesResult.Value.Operations, StringComparer.Ordinal))
            }
        };
        // Checked again after discovery, before deciding on availability.
        cancellationToken.ThrowIfCancellationRequested();
        // If Records reads are not Portable, nothing more is fetched, and the unavailable result
        // carries the captured capabilities.
        if (capabilities.Value.Operations["getODataRecords"].Status !=
            LegacyCapabilityStatus.Portable)
            return new ODataBiUnavailable(capabilities);

        // The service document is cloned by its reader, so it stays usable after the response is
        // disposed.
        var serviceResult = await ReadODataServiceAsync(
            database, classId, cancellationToken, preserveInvalidTrace: true).ConfigureAwait(false);
        // The root's absolute path, with its trailing slash, is what the service document must
        // name.
        var serviceUrl = GetODataAbsolutePath(ODataRoot(database, classId));
        // Throws with the service trace ID unless exactly one Records entity set is listed.
        ValidateBiService(serviceResult, serviceUrl);

        // Metadata is fetched as raw XML and checked only after the column set is known.
        var csdl = await GetODataMetadataAsync(database, classId, cancellationToken).ConfigureAwait(false);
        // The class model is read with trace preservation, like the other discovery steps.
        var modelResult = await ReadClassAsync(
            database, classId, cancellationToken, preserveInvalidTrace: true).ConfigureAwait(false);
        // The model is frozen before any column is derived from it.
        modelResult = modelResult with { Value = FreezeBiModel(modelResult.Value) };
        // Fields without an attribute ID get no column. Attribute 42 becomes "AttrP42" and -3
        // becomes "AttrN3", and widening to long lets int.MinValue give "AttrN2147483648".
        var columns = modelResult.Value.Fields
            .Where(static field => field.AttributeId is not null)
            .Select(field => new ODataBiColumn(
                "Attr" + BiIdentifierSuffix(field.AttributeId!.Value), field))
            .ToArray();
        // Names derived from IDs collide only when two fields share an attribute ID. Such a model
        // is refused.
        if (columns.Select(static column => column.Property)
            .Distinct(StringComparer.Ordinal).Count() != columns.Length)
            throw InvalidBiResponse(modelResult.TraceId);
        // The CSDL must declare exactly RecordId plus these columns, with matching Edm types and
        // nullability.
        ValidateBiCsdl(csdl, classId, columns);

        // The traversal keeps the discovery results so that every window reports the same
        // evidence.
        var traversal = new BiTraversal(this, database, classId,
            capabilities, serviceResult, csdl, modelResult,
            Array.AsReadOnly(columns));
        // The first window starts with no link. Later windows are reached through the continuation
        // on each window.
        return await traversal.ReadWindowAsync(null, maxPages, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the first read and by every continuation.
    /// </summary>
    private static void CheckBiBudget(int maxPages)
    {
        if (maxPages is < 1 or > 20)
            throw new ArgumentOutOfRangeException(nameof(maxPages), "Use a page budget from 1 to 20.");
    }

    // <summary>N or P followed by the absolute decimal value of the ID.</summary>
    private static string BiIdentifierSuffix(int id) =>
        (id < 0 ? "N" : "P") + Math.Abs((long)id).ToString(CultureInfo.InvariantCulture);

    // <summary>
    // A status OK response that breaks the discovered BI contract is reported
    // with its trace ID, never as a partial window.
    // </summary>
    private static LegacyApiHttpException InvalidBiResponse(string? traceId) =>
        new(HttpStatusCode.OK, "OData response differs from the discovered publication or traversal.",
            traceId, null);

    // <summary>
    // Copies the decoded class model into read-only collections before any
    // schema or publication validation consumes it.
    // </summary>
    private static ClassModel FreezeBiModel(ClassModel model) => model with
    {
        Fields = Array.AsReadOnly(model.Fields.ToArray()),
        References = model.References is null ? null : Array.AsReadOnly(model.References.ToArray()),
        ReverseReferences = model.ReverseReferences is null
            ? null : Array.AsReadOnly(model.ReverseReferences.ToArray()),
        Extensions = model.Extensions is null ? null : Array.AsReadOnly(model.Extensions.ToArray()),
        UniqueConstraints = model.UniqueConstraints is null ? null : Array.AsReadOnly(model.UniqueConstraints
            .Select(constraint => constraint with
            {
                AttributeIds = Array.AsReadOnly(constraint.AttributeIds.ToArray())
            }).ToArray())
    };

    // <summary>
    // The service document must name exactly one Records entity set under the
    // discovered service root.
    // </summary>
    private static void ValidateBiService(LegacyApiReadResult<JsonElement> service, string root)
    {
        // Matches only a JSON string with exactly the expected text.
        bool IsString(JsonElement element, string expected) =>
            element.ValueKind == JsonValueKind.String && element.GetString() == expected;
        // The service body decoded earlier by ReadODataServiceAsync.
        var content = service.Value;
        // The context must be the root plus "$metadata", and the single entry must be the Records
        // EntitySet at the root plus "Records".
        if (content.ValueKind != JsonValueKind.Object ||
            !content.TryGetProperty("@odata.context", out var context) ||
            !IsString(context, root + "$metadata") ||
            !content.TryGetProperty("value", out var values) ||
            values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() != 1 ||
            values[0].ValueKind != JsonValueKind.Object ||
            !values[0].TryGetProperty("name", out var recordsName) || !IsString(recordsName, "Records") ||
            !values[0].TryGetProperty("kind", out var recordsKind) || !IsString(recordsKind, "EntitySet") ||
            !values[0].TryGetProperty("url", out var recordsUrl) || !IsString(recordsUrl, root + "Records"))
            throw InvalidBiResponse(service.TraceId);
    }

    /// <summary>
    /// Validates the metadata document without DTD processing: an EDMX 4.0
    /// root with one schema, one entity type named after the class, one
    /// Records entity set of that type keyed by RecordId, and exactly RecordId
    /// (non-nullable Edm.Int32) plus one property per column with the column's
    /// Edm type and nullability.
    /// </summary>
    private static void ValidateBiCsdl(LegacyApiReadResult<string> csdl, int classId,
        ODataBiColumn[] columns)
    {
        // The EDMX and EDM namespaces of the OData CSDL XML format.
        XNamespace edmx = "http://docs.oasis-open.org/odata/ns/edmx";
        XNamespace edm = "http://docs.oasis-open.org/odata/ns/edm";
        // Single throws InvalidOperationException for zero or several elements. The catch below
        // turns that, and any XmlException, into the BI failure.
        try
        {
            using var xml = new StringReader(csdl.Value);
            // Prohibiting DTDs makes any document with a DOCTYPE throw XmlException.
            using var reader = XmlReader.Create(xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            // Root is null only for a document with no element.
            var root = XDocument.Load(reader).Root;
            // A missing DataServices element makes the null-conditional chain yield null, which
            // the checks below refuse.
            var schema = root?.Element(edmx + "DataServices")?.Elements(edm + "Schema").Single();
            var entityType = schema?.Elements(edm + "EntityType").Single();
            // Exactly one container holding exactly one entity set.
            var entitySet = schema?.Elements(edm + "EntityContainer").Single().Elements(edm + "EntitySet").Single();
            // The key must reference exactly one property.
            var keyReference = entityType?.Elements(edm + "Key").Single().Elements(edm + "PropertyRef").Single();
            // For example, class 15 expects "ClassP15", and class -2 expects "ClassN2".
            var expectedType = "Class" + BiIdentifierSuffix(classId);
            // The namespace must be "TorvoTia.Legacy", and the entity set must use the fully
            // qualified entity type name.
            if (root is null || root.Name != edmx + "Edmx" ||
                (string?)root.Attribute("Version") != "4.0" ||
                (string?)schema?.Attribute("Namespace") != "TorvoTia.Legacy" ||
                (string?)entityType?.Attribute("Name") != expectedType ||
                (string?)entitySet?.Attribute("Name") != "Records" ||
                (string?)entitySet?.Attribute("EntityType") != "TorvoTia.Legacy." + expectedType ||
                (string?)keyReference?.Attribute("Name") != "RecordId" || entityType is null)
                throw InvalidBiResponse(csdl.TraceId);
            // Only direct Property children count. Navigation properties are ignored.
            var properties = entityType.Elements(edm + "Property").ToArray();
            // One property per column plus RecordId, so any extra property fails the count.
            if (properties.Length != columns.Length + 1 ||
                !HasProperty("RecordId", "Edm.Int32", false) ||
                columns.Any(column => !HasProperty(column.Property,
                    BiEdmType(column.Field.Type), column.Field.Nullable)))
                throw InvalidBiResponse(csdl.TraceId);

            // A missing Nullable attribute counts as "true". SingleOrDefault throws when a name
            // repeats, which the catch maps to the BI failure.
            bool HasProperty(string? name, string type, bool nullable)
            {
                var property = properties.SingleOrDefault(element => (string?)element.Attribute("Name") == name);
                return property is not null && (string?)property.Attribute("Type") == type &&
                    ((string?)property.Attribute("Nullable") ?? "true") == (nullable ? "true" : "false");
            }
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            throw InvalidBiResponse(csdl.TraceId);
        }
    }

    /// <summary>
    /// Maps a published field type to the Edm type its CSDL property must declare. Unknown types
    /// throw InvalidOperationException, which ValidateBiCsdl catches.
    /// </summary>
    private static string BiEdmType(LegacyFieldType type)
    {
        return type switch
        {
            LegacyFieldType.Integer => "Edm.Int64",
            LegacyFieldType.Reference => "Edm.Int32",
            LegacyFieldType.Decimal => "Edm.Decimal",
            LegacyFieldType.Boolean => "Edm.Boolean",
            LegacyFieldType.Date => "Edm.Date",
            LegacyFieldType.Time => "Edm.TimeOfDay",
            LegacyFieldType.Text or LegacyFieldType.DateTime => "Edm.String",
            _ => throw new InvalidOperationException("Unknown published field type.")
        };
    }

    /// <summary>
    /// One native OData Records page through the shared protocol reader. The
    /// projection context must be the plain Records collection.
    /// </summary>
    private Task<LegacyApiReadResult<BiPage>> ReadBiPageAsync(
        string database, int classId, string? link, CancellationToken cancellationToken)
    {
        // BI reads always use the plain Records path with no query options.
        var path = ODataRoot(database, classId) + "Records";
        var absolutePath = GetODataAbsolutePath(path);
        // A supplied link must be a next link issued for this exact collection.
        if (link is not null && !IsODataNextLink(absolutePath, link))
            throw new ArgumentException("Use the issued BI continuation for this class.", nameof(link));
        // Passing false as expectCount rejects any count annotation, and typedBi turns on the
        // duplicate-property check.
        return ReadODataRecordsAsync(path, link is null ? "" : link.Substring(absolutePath.Length),
            false, (page, context) =>
            {
                // A projected context such as "Records(...)" passes the shared reader but is
                // refused here.
                if (context != absolutePath[..^"Records".Length] + "$metadata#Records")
                    throw new JsonException("Unexpected BI projection context.");
                return new BiPage(page, context);
            }, cancellationToken, typedBi: true);
    }

    /// <summary>
    /// Converts one OData cell into a LegacyValue according to the published field type. Anything
    /// that does not fit throws the BI failure with the page's trace ID.
    /// </summary>
    private static LegacyValue ReadBiCell(JsonElement cell, ClassField field, string? traceId)
    {
        // Null is allowed only for nullable fields and becomes the default value.
        if (cell.ValueKind == JsonValueKind.Null && field.Nullable)
            return default;
        if (cell.ValueKind == JsonValueKind.String && cell.GetString() is { } text)
        {
            // An Integer arrives as a string and must round-trip exactly: "-12" passes, "+12" and
            // "012" do not.
            if (field.Type == LegacyFieldType.Integer &&
                long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) &&
                text == number.ToString(CultureInfo.InvariantCulture))
                return LegacyValue.FromInteger(number);
            // Text accepts any string. Decimal and temporal strings must pass the invariant format
            // checks and are kept as text.
            if (field.Type == LegacyFieldType.Text ||
                field.Type == LegacyFieldType.Decimal && NativeReadPayload.IsInvariantDecimal(text.AsSpan()) ||
                NativeReadPayload.IsInvariantTemporal(field.Type, text))
                return LegacyValue.FromText(text);
        }
        // References arrive as JSON numbers and must be nonzero and fit in 32 bits.
        if (field.Type == LegacyFieldType.Reference && cell.ValueKind == JsonValueKind.Number &&
            cell.TryGetInt32(out var whole) && whole != 0)
            return LegacyValue.FromInteger(whole);
        // Booleans must be JSON true or false. A string such as "true" is refused.
        if (field.Type == LegacyFieldType.Boolean &&
            cell.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return LegacyValue.FromBoolean(cell.GetBoolean());
        // Reached, for example, by a null in a non-nullable field or by a number where text was
        // expected.
        throw InvalidBiResponse(traceId);
    }

    /// <summary>
    /// The saved filter is bound first, then the combined request goes through the regular
    /// validated query path.
    /// </summary>
    public Task<LegacyApiReadResult<QueryPage>> QueryAsync(
        string database, int classId, QueryRequest query,
        SavedFilterCatalog catalog, SavedFilterPublication publication, SavedFilterRevision revision,
        CancellationToken cancellationToken = default) =>
        QueryAsync(database, classId,
            BindSavedFilter(database, classId, query, catalog, publication, revision),
            cancellationToken);

    /// <summary>
    /// Binding happens before paging starts, so binding errors throw at the call.
    /// </summary>
    public IAsyncEnumerable<LegacyApiReadResult<QueryPage>> QueryPagesAsync(
        string database, int classId, QueryRequest query,
        SavedFilterCatalog catalog, SavedFilterPublication publication, SavedFilterRevision revision,
        CancellationToken cancellationToken = default) =>
        QueryPagesAsync(database, classId,
            BindSavedFilter(database, classId, query, catalog, publication, revision),
            cancellationToken);

    // <summary>
    // Combines the caller's condition with a reusable saved filter under the
    // saved filter's model revision.
    // </summary>
    private static QueryRequest BindSavedFilter(
        string database, int classId, QueryRequest query,
        SavedFilterCatalog catalog, SavedFilterPublication publication, SavedFilterRevision revision)
    {
        // Called for its validation only.
        Alias(database);
        ArgumentOutOfRangeException.ThrowIfZero(classId);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(publication);
        ArgumentNullException.ThrowIfNull(revision);
        // The caller's query is validated before it is combined with the saved filter.
        ValidateQuery(query);
        // The catalog's database must equal the alias under ordinal comparison.
        if (!string.Equals(catalog.Database, database, StringComparison.Ordinal))
            throw new SavedFilterQueryException(new SavedFilterCatalogDiagnostic(
                SavedFilterCatalogIssue.DatabaseMismatch, null, null));
        // The catalog resolves the publication and revision for this class, or returns a
        // diagnostic.
        var reuse = catalog.FindForReuse(publication, revision, classId);
        if (reuse.Diagnostic is { } diagnostic)
            throw new SavedFilterQueryException(diagnostic);
        // The validation fixes the model revision and supplies the reusable condition.
        var validation = reuse.Validation;
        // A query that names a different model revision cannot be combined.
        if (query.ModelRevision is not null && query.ModelRevision != validation.ModelRevision)
            throw new SavedFilterQueryException(new SavedFilterCatalogDiagnostic(
                SavedFilterCatalogIssue.ModelRevisionMismatch, null, null));
        // The saved condition comes from the validated revision, not from the caller's query.
        var savedCondition = validation.GetReusableCondition();
        // For example, saved condition S with caller condition W becomes and(S, W), and a query
        // without a condition sends S alone.
        return query with
        {
            Where = query.Where is { } where
                ? new QueryCondition("and", null, null) { Terms = [savedCondition, where] }
                : savedCondition,
            ModelRevision = validation.ModelRevision
        };
    }

    /// <summary>
    /// Pairs a checked Records page with the exact context string it came with.
    /// </summary>
    private sealed record BiPage(ODataRecordsPage Page, string Context);

    /// <summary>
    /// Carries the discovery evidence and the duplicate-detection state of one BI chain across
    /// windows, and issues continuations that accept only the latest link.
    /// </summary>
    private sealed class BiTraversal
    {
        /// <summary>
        /// The client, alias and class are fixed by the constructor. A continuation must present
        /// the same three.
        /// </summary>
        private LegacyApiClient client;
        private string database;
        private int classId;
        /// <summary>
        /// Discovery results are stored once and copied into every window.
        /// </summary>
        private LegacyApiReadResult<DatabaseCapabilities> capabilities;
        private LegacyApiReadResult<JsonElement> service;
        private LegacyApiReadResult<string> csdl;
        private LegacyApiReadResult<ClassModel> model;
        private IReadOnlyList<ODataBiColumn> columns;
        /// <summary>
        /// Record IDs from earlier windows of the current chain, so a repeat in any later window is
        /// refused.
        /// </summary>
        private readonly HashSet<int> seenIds = [];
        /// <summary>
        /// Next links from earlier windows of the current chain, so a loop back to an old link is
        /// refused.
        /// </summary>
        private readonly HashSet<string> seenLinks = new(StringComparer.Ordinal);
        /// <summary>
        /// The first page's context. Every later page of the chain must repeat it.
        /// </summary>
        private string? context;
        /// <summary>
        /// The only link a continuation will accept. It changes after each successful window.
        /// </summary>
        private string? pendingLink;
        /// <summary>
        /// 0 when idle and 1 while a continuation read runs. It is changed only through Interlocked
        /// and Volatile.
        /// </summary>
        private int reading;

        /// <summary>
        /// Stores the discovery results and the columns derived from the frozen model.
        /// </summary>
        public BiTraversal(
            LegacyApiClient client,
            string database,
            int classId,
            LegacyApiReadResult<DatabaseCapabilities> capabilities,
            LegacyApiReadResult<JsonElement> service,
            LegacyApiReadResult<string> csdl,
            LegacyApiReadResult<ClassModel> model,
            IReadOnlyList<ODataBiColumn> columns)
        {
            this.client = client;
            this.database = database;
            this.classId = classId;
            this.capabilities = capabilities;
            this.service = service;
            this.csdl = csdl;
            this.model = model;
            this.columns = columns;
        }

        /// <summary>
        /// Builds the continuation delegate for one issued link. It checks the caller's identity,
        /// prevents concurrent reads and refuses a stale link.
        /// </summary>
        private ODataBiContinuation ContinuationFor(string issuedLink) =>
            new ODataBiContinuation(async (nextClient, nextDatabase, nextClassId, maxPages, cancellationToken) =>
            {
                // The budget is checked again for each continuation call.
                CheckBiBudget(maxPages);
                // The same client instance is required, not just an equivalent one, along with the
                // same alias and class.
                if (!ReferenceEquals(client, nextClient) || database != nextDatabase ||
                    classId != nextClassId)
                    throw new ArgumentException("Use the original BI client and publication.");
                // Only a swap from 0 to 1 proceeds, so a second concurrent call throws instead of
                // waiting.
                if (Interlocked.CompareExchange(ref reading, 1, 0) != 0)
                    throw new InvalidOperationException("A BI window read is already in progress.");
                try
                {
                    // After a later window, pendingLink moves on, so an older continuation object
                    // is refused as consumed.
                    if (issuedLink != pendingLink)
                        throw new InvalidOperationException(
                            "This BI continuation has already been consumed.");
                    // The flag is reset in the finally block whether the read succeeds, throws or
                    // is cancelled.
                    return await ReadWindowAsync(issuedLink, maxPages, cancellationToken)
                        .ConfigureAwait(false);
                }
                finally { Volatile.Write(ref reading, 0); }
            });

        /// <summary>
        /// Reads up to budget pages starting at link, builds a window of typed records, and commits
        /// the duplicate state only after cancellation is checked one last time.
        /// </summary>
        internal async Task<ODataBiWindow> ReadWindowAsync(
            string? link, int budget, CancellationToken cancellationToken)
        {
            // Per-window collections. They are merged into the chain state only at the end.
            var records = new List<LegacyRecord>();
            var pages = new List<ODataBiPageEvidence>();
            var ids = new HashSet<int>();
            var links = new HashSet<string>(StringComparer.Ordinal);
            // Starts from the chain's context, or from null on the first window.
            var windowContext = context;
            // Stops early on a page without a next link. For example, budget 2 with next links on
            // both pages returns after two pages, still holding a link.
            for (var index = 0; index < budget; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each page is fetched through the shared reader with BI checks on.
                var page = await client.ReadBiPageAsync(database, classId, link, cancellationToken)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // Deconstructs the BiPage into its checked page and context.
                var (raw, pageContext) = page.Value;
                // The first page of a new chain fixes the context.
                windowContext ??= pageContext;
                // The link moves forward before the checks, so the next page and the returned
                // continuation both use it.
                link = raw.NextLink;
                // A BI page never carries a total count.
                if (windowContext != pageContext || raw.TotalCount is not null ||
                    link is not null && (seenLinks.Contains(link) || !links.Add(link)))
                    throw InvalidBiResponse(page.TraceId);
                // Rows are converted only after the page-level checks pass.
                foreach (var row in raw.Records)
                {
                    // The shared reader has already confirmed RecordId as a nonzero 32-bit
                    // integer.
                    var id = row.GetProperty("RecordId").GetInt32();
                    // Refuses a record ID seen earlier in the chain or in this window, and any row
                    // whose property set is not exactly RecordId plus one per column.
                    if (seenIds.Contains(id) || !ids.Add(id) ||
                        row.EnumerateObject().Count() != columns.Count + 1 ||
                        row.EnumerateObject().Select(static property => property.Name)
                            .Distinct(StringComparer.Ordinal).Count() != columns.Count + 1)
                        throw InvalidBiResponse(page.TraceId);
                    // Keyed by published field name, not by the OData property name.
                    var fields = new Dictionary<string, LegacyValue>(
                        columns.Count, StringComparer.Ordinal);
                    foreach (var column in columns)
                    {
                        // The counts already match, so a missing column here means an unexpected
                        // property took its place.
                        if (!row.TryGetProperty(column.Property, out var cell))
                            throw InvalidBiResponse(page.TraceId);
                        // Each cell is converted by the field's type and nullability.
                        fields.Add(column.Field.Name, ReadBiCell(cell, column.Field, page.TraceId));
                    }
                    // Records are built with read-only value maps.
                    records.Add(new LegacyRecord(id, new ReadOnlyDictionary<string, LegacyValue>(fields)));
                }
                // Per-page trace ID and ETag, kept as evidence for each page read.
                pages.Add(new ODataBiPageEvidence(page.TraceId, page.ETag));
                // No next link ends the chain.
                if (link is null)
                    break;
            }
            // A continuation is attached only when a link remains.
            var window = new ODataBiWindow(capabilities, service, csdl, model, columns,
                records.AsReadOnly(), pages.AsReadOnly(), link,
                link is null ? null : ContinuationFor(link));
            // A token cancelled while the window is built must not hand back
            // work the caller asked to abandon, nor consume the continuation.
            cancellationToken.ThrowIfCancellationRequested();
            // Chain state is changed only after the final cancellation check, so a cancelled
            // window leaves the previous continuation usable.
            if (link is null)
            {
                // A terminal page ends this chain and clears its duplicate state.
                seenIds.Clear();
                seenLinks.Clear();
            }
            else
            {
                // Merged so that later windows refuse repeats from this one.
                seenIds.UnionWith(ids);
                seenLinks.UnionWith(links);
            }
            // The context is kept even after a terminal page.
            context = windowContext;
            // Null after a terminal page, so no older continuation can match.
            pendingLink = link;
            return window;
        }
    }

    /// <summary>
    /// Yields one page of a named query at a time, with the result state carried forward and
    /// checked on each append.
    /// </summary>
    private async IAsyncEnumerable<NamedQueryReadPage> EnumerateNamedQueryPagesAsync(
        string database,
        NamedQueryBinding binding,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The state starts from the binding's first-page plan.
        var state = new NamedQueryResultState(binding.PlanFirstPage());
        while (state.NextPage is { } plan)
        {
            // Empty pages that carry a cursor are refused inside the helper.
            var read = await ReadNamedQueryPageAsync(database, plan, cancellationToken)
                .ConfigureAwait(false);
            // The append returns the new state and the page's rows, or a diagnostic.
            var (nextState, rows, diagnostic) = state.AppendPage(plan, read.Value);
            state = nextState ?? throw new NamedQueryResultException(
                diagnostic, read.TraceId);
            // Checked before each yield, so a cancelled caller receives no further pages.
            cancellationToken.ThrowIfCancellationRequested();
            // The page is marked last when the new state plans no next page.
            yield return new NamedQueryReadPage(state.Scope, state.Columns,
                Array.AsReadOnly(rows), read.Value.SnapshotRevision,
                state.TotalCount, state.NextPage is null, read.TraceId);
        }
        // A cancellation after the last page still surfaces.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Follows cursors page by page, pins the first page's snapshot revision, and refuses empty
    /// cursor pages and repeated cursors.
    /// </summary>
    private async IAsyncEnumerable<LegacyApiReadResult<QueryPage>> ReadQueryPagesAsync(
        string database, int classId, QueryRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Every cursor seen so far in this chain, compared ordinally.
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            // Checked before each request.
            cancellationToken.ThrowIfCancellationRequested();
            // Each page goes through QueryAsync, so the page checks in ReadPage apply to it.
            var page = await QueryAsync(database, classId, request, cancellationToken)
                .ConfigureAwait(false);
            var next = page.Value.NextCursor;
            if (next is not null)
            {
                // A cursor on an empty page would make no progress.
                if (page.Value.Rows.Count == 0)
                    throw new HttpRequestException(
                        "Legacy API returned an empty page with a query cursor.", null,
                        HttpStatusCode.OK);
                // A repeated cursor would loop forever, so it is refused with a 200 status.
                if (!seenCursors.Add(next))
                    throw new HttpRequestException("Repeated Legacy API query cursor.", null,
                        HttpStatusCode.OK);
                // The first page's snapshot revision is kept for every later page, so the whole
                // chain reads one snapshot.
                request = request with
                {
                    Cursor = next,
                    SnapshotRevision = request.SnapshotRevision ?? page.Value.SnapshotRevision
                };
            }
            // The page is yielded before the loop ends, so the last page is also delivered.
            yield return page;
            if (next is null) yield break;
        }
    }

    /// <summary>
    /// Reads every page of a fresh counted query and checks it for an export: selection size,
    /// running totals, distinct record IDs and the retained text budget. Each page is yielded with
    /// the scope pinned by the first page.
    /// </summary>
    private async IAsyncEnumerable<ValueTuple<BulkExportScope, QueryPage>> ReadExportPagesAsync(
        string database, int classId, QueryRequest request, string modelContext,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The export request's projection, which fixes column order and the text-budget pointers.
        var projection = request.Fields;
        // Header names count toward the retained text budget, and record IDs
        // must be distinct across the whole snapshot.
        var recordIds = request.IncludeRecordIds ? new HashSet<int>() : null;
        // For example, the fields "Name" and "City" start the budget at 8 characters.
        var retainedCharacters = projection.Sum(static name => name.Length);
        // Rows counted across all pages. It also serves as the row index in diagnostic pointers.
        var rowsRead = 0;
        BulkExportScope? scope = null;
        await foreach (var item in QueryPagesAsync(database, classId, request, cancellationToken)
            .ConfigureAwait(false))
        {
            var page = item.Value;
            // The first page pins the scope: model context, model revision, class, snapshot
            // revision and total rows.
            scope ??= new BulkExportScope(modelContext, request.ModelRevision, classId,
                page.SnapshotRevision, page.TotalCount!.Value);
            // Reject an oversized selection before reading further pages.
            if (!BulkExportJob.FitsSelection(scope.TotalRows, projection.Count))
                throw new BulkExportQueryException(new BulkExportDiagnostic(
                    "EXPORT_LIMIT_EXCEEDED", "/snapshot", null));
            // For example, with a total of 1200 read as 500, 500 and 200, the pages that carry a
            // cursor must stay below 1200, and the last page must land exactly on 1200.
            var pageRows = rowsRead + page.Rows.Count;
            if (page.TotalCount != scope.TotalRows ||
                page.NextCursor is null ? pageRows != scope.TotalRows : pageRows >= scope.TotalRows)
                throw new BulkExportQueryException(new BulkExportDiagnostic(
                    "INCOMPLETE_SNAPSHOT", "/snapshot/rows", null));
            foreach (var row in page.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Record IDs must be distinct across the whole snapshot. For example, a repeat at
                // overall row 7 reports "/snapshot/rows/7/id".
                if (recordIds is not null && !recordIds.Add(row.Id!.Value))
                    throw new BulkExportQueryException(new BulkExportDiagnostic(
                        "DUPLICATE_RECORD_ID", $"/snapshot/rows/{rowsRead}/id", null));
                for (var column = 0; column < projection.Count; column++)
                {
                    // Values are taken in projection order, so the column index matches the cell
                    // pointer.
                    var value = row.Values[projection[column]];
                    // Only text values count against the budget. A non-null code means the budget
                    // was exceeded at that cell.
                    if (value.GetString() is { } text &&
                        BulkExportJob.CountText(text, ref retainedCharacters) is { } code)
                        throw new BulkExportQueryException(new BulkExportDiagnostic(
                            code, BulkExportJob.CellPointer(rowsRead, column), null));
                }
                // Advances after each row, so pointers use the overall row index across pages.
                rowsRead++;
            }
            // The same scope object goes with every page.
            yield return (scope, page);
        }
    }
}
