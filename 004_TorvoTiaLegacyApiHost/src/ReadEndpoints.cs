/*
 * Maps the health routes and the versioned read routes, then serves each read by checking its
 * input, the caller's access and the adapter's reported capabilities before any native read is
 * made. Each handler parses its route and query values first and then calls CheckAccess. After
 * that it takes one of two paths. On the combined named-pipe path, a single read returns a status,
 * a value and a session. On the fallback path, WithAdapterAsync resolves an adapter,
 * ReadCapabilities checks its descriptor, and WithReadAsync turns away features the adapter does
 * not report. Results are bound to their native session or delivery, and ReadAudit records what
 * was published.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.Host.Native;

namespace TorvoTia.LegacyApi.Host;

internal static class ReadEndpoints
{
    /// <summary>
    /// Limit on the declared Content-Length of a query body, 16 * 1024 = 16384 bytes. A request
    /// that sends no Content-Length header is not stopped by this check.
    /// </summary>
    internal const int MaxQueryBodyBytes = 16 * 1024;

    public static void Map(WebApplication app)
    {
        // Liveness carries no drain admission metadata, unlike readiness and every route in the
        // read group.
        app.MapGet("/health/live", () => Results.Ok(new { status = "live" })).WithName("getLiveness");
        app.MapGet("/health/ready", GetReadinessAsync)
            .WithName("getReadiness")
            .WithMetadata(ReadServiceDrain.Admission);
        var v1 = app.MapGroup("/v1");
        // OpenAPI routes sit directly on /v1, outside the read group, so they do not get the
        // admission metadata added below.
        OpenApiReference.Map(v1);
        // A group with an empty prefix adds no path segment; it only attaches admission metadata
        // to every read route and to the OData routes mapped into it.
        var read = v1.MapGroup("").WithMetadata(ReadServiceDrain.Admission);
        read.MapGet("/databases/{db}/capabilities", GetCapabilities).WithName("getDatabaseCapabilities");
        read.MapGet("/admin/databases", DatabaseRegistry.ListAsync).WithName("listRegisteredDatabases");
        read.MapGet("/model/databases/{db}/classes", GetClassTreeAsync).WithName("getClassTree");
        read.MapGet("/model/databases/{db}/classes/{id}", GetClassAsync).WithName("getClassModel");
        read.MapGet("/databases/{db}/classes/{classId}/records/{id}", GetRecordAsync).WithName("getClassRecord");
        read.MapGet(
                "/databases/{db}/classes/{classId}/records/{id}/related",
                GetRelatedRecordAsync)
            .WithName("getRelatedRecord");
        read.MapPost("/databases/{db}/classes/{id}/query", QueryClassAsync).WithName("queryClassRecords");
        ODataEndpoints.Map(read);
    }

    private static Task<IResult> GetReadinessAsync(HttpContext context, ILegasyAdapterProvider provider)
    {
        // With no db parameter, a host that has bindings answers 503 READINESS_NOT_ESTABLISHED,
        // while a host with none reports that no adapter is configured.
        if (!context.Request.Query.TryGetValue("db", out var database))
            return Task.FromResult<IResult>(provider.HasBindings
                ? ApiProblems.Create(
                    context,
                    503,
                    "READINESS_NOT_ESTABLISHED",
                    "Select a database to check read readiness.",
                    false)
                : ApiProblems.AdapterNotConfigured(context));
        // A repeated parameter such as ?db=a&db=b gives Count 2 and is treated as an invalid
        // alias, the same as a null value.
        if (database.Count != 1 || database[0] is null)
            return Task.FromResult(InvalidDatabaseAlias(context));

        // Readiness skips the operations map, since only the status fields are checked here.
        return WithAdapterAsync(database[0]!, context, provider, (_, capabilities) =>
        {
            // Both statuses must pass. For example, if MetadataStatus is fine but Status is
            // DatabaseUnavailable, the second check still returns 503. When MetadataStatus is
            // null, Status is checked twice.
            var unavailable = ReadUnavailable(context, capabilities.MetadataStatus ?? capabilities.Status) ??
                              ReadUnavailable(context, capabilities.Status);
            return Task.FromResult(unavailable ?? ReadResponse.Json(new { status = "ready" }));
        }, includeOperations: false);
    }

    private static Task<IResult> GetCapabilities(
        string db,
        HttpContext context,
        ILegasyAdapterProvider provider,
        ODataContinuation continuation)
    {
        var probeOptions = context.Request.Query.TryGetValue("odataOptions", out var odataOptions);
        // Each probe flag is accepted only as a single literal "true" together with odataClassId.
        // For example, ?odataOptions=false, or ?odataOptions=true without a class id, returns 400
        // with a field pointer naming the flag.
        if (probeOptions && (odataOptions.Count != 1 || odataOptions[0] != "true" ||
                             !context.Request.Query.ContainsKey("odataClassId")))
            return Task.FromResult<IResult>(ApiProblems.ForHttpStatus(context, 400, new FieldViolation(
                "/query/odataOptions",
                "Use true with odataClassId to probe optional OData capabilities.")));
        var probeFilter = context.Request.Query.TryGetValue("odataFilter", out var odataFilter);
        if (probeFilter &&
            (odataFilter.Count != 1 || odataFilter[0] != "true" ||
             !context.Request.Query.ContainsKey("odataClassId")))
            return Task.FromResult<IResult>(ApiProblems.ForHttpStatus(context, 400, new FieldViolation(
                "/query/odataFilter",
                "Use true with odataClassId to probe OData filter capabilities.")));
        var probeTree = context.Request.Query.TryGetValue("odataFilterTree", out var odataTree);
        if (probeTree &&
            (odataTree.Count != 1 || odataTree[0] != "true" ||
             !context.Request.Query.ContainsKey("odataClassId")))
            return Task.FromResult<IResult>(ApiProblems.ForHttpStatus(context, 400, new FieldViolation(
                "/query/odataFilterTree",
                "Use true with odataClassId to probe OData condition trees.")));
        var probeText = context.Request.Query.TryGetValue("odataTextFilter", out var odataText);
        if (probeText &&
            (odataText.Count != 1 || odataText[0] != "true" ||
             !context.Request.Query.ContainsKey("odataClassId")))
            return Task.FromResult<IResult>(ApiProblems.ForHttpStatus(context, 400, new FieldViolation(
                "/query/odataTextFilter",
                "Use true with odataClassId to probe OData text filters.")));
        // Reaching this line without odataClassId means no probe flag was sent, because any flag
        // would already have failed without it. The request then gets the database-wide
        // capabilities instead.
        if (!context.Request.Query.TryGetValue("odataClassId", out var odataClassId))
            return GetDatabaseCapabilities(db, context, provider);
        // The class id must be a single value that parses under TryParseClassId before the OData
        // capability read is called with the four probe flags.
        if (odataClassId.Count != 1 || odataClassId[0] is null ||
            !TryParseClassId(odataClassId[0]!, out var classId))
            return Task.FromResult(InvalidClassId(context));
        return ODataEndpoints.ReadCapabilitiesAsync(
            db,
            classId,
            context,
            provider,
            continuation,
            new ODataEndpoints.CapabilityProbes(probeOptions, probeFilter, probeTree, probeText));
    }

    /// <summary>
    /// Only this endpoint asks for the operations map, so the capability document includes
    /// per-operation support.
    /// </summary>
    private static Task<IResult> GetDatabaseCapabilities(
        string db,
        HttpContext context,
        ILegasyAdapterProvider provider) =>
        WithAdapterAsync(
            db, context, provider,
            (_, capabilities) => Task.FromResult<IResult>(ReadResponse.Json(capabilities)),
            includeOperations: true);

    private static Task<IResult> GetClassTreeAsync(
        string db, HttpContext context, ILegasyAdapterProvider provider, IOptions<JsonOptions> json) =>
        WithClassTreeAsync(db, context, provider, tree => RenderConditional(tree, context, json.Value.SerializerOptions));

    /// <summary>
    /// Reads the class tree through the named-pipe provider once access is established,
    /// notes the published model revision and binds the native session to the rendered result.
    /// </summary>
    internal static async Task<IResult> WithClassTreeAsync(
        string db, HttpContext context, ILegasyAdapterProvider provider, Func<ClassTree, IResult> render)
    {
        // Access is checked before the provider type, so alias, binding and identity errors come
        // before an adapter-incompatible result.
        if (CheckAccess(db, context, provider) is { } unavailable)
            return unavailable;
        // Any provider other than the named-pipe provider returns adapter-incompatible for the
        // class tree.
        if (provider is not NamedPipeAdapterProvider named)
            return ApiProblems.AdapterIncompatible(context);
        var (tree, session) = await named.ReadClassTreeAsync(
            db, context.User, context.RequestAborted);
        // The publication is recorded with no class id and only the tree's model revision.
        ReadAudit.For(context)?.NotePublication(null, tree.ModelRevision);
        return NativeSessionResult.Bind(session, render(tree));
    }

    private static Task<IResult> GetClassAsync(
        string db,
        string id,
        HttpContext context,
        ILegasyAdapterProvider provider,
        IOptions<JsonOptions> json)
    {
        // The class id is checked before any access or adapter work, so a malformed id returns 400
        // even for an unknown database.
        if (!TryParseClassId(id, out var classId))
            return Task.FromResult(InvalidClassId(context));
        return WithReadAsync(
            db,
            context,
            provider,
            classId,
            null,
            adapter => adapter.ReadClassAsync(classId, context.RequestAborted),
            value => NativeReadPayload.ReadClass(value, classId),
            model =>
            {
                // The decoded model must pass IsValidClass for the requested class id; anything
                // else is reported as an invalid adapter response.
                if (!NativeReadPayload.IsValidClass(model, classId))
                    return ApiProblems.InvalidAdapterResponse(context);
                ReadAudit.For(context)?.NotePublication(model.Id, model.ModelRevision);
                return RenderConditional(model, context, json.Value.SerializerOptions);
            });
    }

    private static Task<IResult> GetRecordAsync(
        string db,
        string classId,
        string id,
        HttpContext context,
        ILegasyAdapterProvider provider,
        IOptions<JsonOptions> json)
    {
        if (!TryParseClassId(classId, out var parsedClassId))
            return Task.FromResult(InvalidClassId(context));
        // Record ids follow the class-id rule, so zero, surrounding whitespace or values beyond
        // Int32 are rejected.
        if (!TryParseClassId(id, out var recordId))
            return Task.FromResult(ApiProblems.Create(
                context, 400, "INVALID_RECORD_ID", "The record ID must be a nonzero 32-bit integer."));
        return WithReadAsync(
            db,
            context,
            provider,
            parsedClassId,
            null,
            adapter => adapter.ReadRecordAsync(parsedClassId, recordId, context.RequestAborted),
            value => NativeReadPayload.ReadRecord(value, recordId),
            record =>
            {
                // A missing record, a record whose id differs from the requested one, or null
                // Values all count as an invalid adapter response.
                if (record is null || record.Id != recordId || record.Values is null)
                    return ApiProblems.InvalidAdapterResponse(context);
                ReadAudit.For(context)?.NotePublication(parsedClassId, null, record.Id);
                return RenderConditional(record, context, json.Value.SerializerOptions, "record");
            },
            recordId);
    }

    private static async Task<IResult> GetRelatedRecordAsync(
        string db,
        string classId,
        string id,
        HttpContext context,
        ILegasyAdapterProvider provider,
        IOptions<JsonOptions> json)
    {
        if (!TryParseClassId(classId, out var parsedClassId))
            return InvalidClassId(context);
        if (!TryParseClassId(id, out var recordId))
            return ApiProblems.Create(
                context, 400, "INVALID_RECORD_ID", "The record ID must be a nonzero 32-bit integer.");
        // linkAttributeId must be repeated one to four times. For example,
        // ?linkAttributeId=5&linkAttributeId=-7 gives links [5, -7], while five values or none
        // return 400.
        if (!context.Request.Query.TryGetValue("linkAttributeId", out var values) ||
            values.Count is < 1 or > 4)
            return InvalidLinkPath(context);
        var links = new int[values.Count];
        for (var i = 0; i < values.Count; i++)
            if (values[i] is not { } raw || !TryParseClassId(raw, out links[i]))
                return InvalidLinkPath(context);
        // All input is checked before access, so a malformed link path returns 400 even for an
        // unbound alias.
        if (CheckAccess(db, context, provider) is { } unavailable) return unavailable;

        // Related records are read only through the named-pipe provider, which returns both the
        // result and a session to bind to the response.
        if (provider is not NamedPipeAdapterProvider named)
            return ApiProblems.AdapterIncompatible(context);
        var (related, session) = await named.ReadRelatedRecordAsync(
            db, context.User, parsedClassId, recordId, links, context.RequestAborted);
        ReadAudit.For(context)?.NotePublication(related.ClassId, null, related.Record.Id);
        return NativeSessionResult.Bind(session, RenderConditional(
            related, context, json.Value.SerializerOptions, "related record"));
    }

    private static IResult RenderConditional<T>(
        T value, HttpContext context, JsonSerializerOptions json, string resource = "class model")
    {
        // The body is serialized once, and those same bytes are hashed for the ETag and sent as
        // the payload. Any change in the value or in the serializer options therefore changes the
        // tag.
        var content = JsonSerializer.SerializeToUtf8Bytes(value, json);
        // The tag is the uppercase hex SHA-256 of the body in quotes: 64 hex characters plus two
        // quotes.
        var etag = new Microsoft.Net.Http.Headers.EntityTagHeaderValue(
            "\"" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)) + "\"");
        var strongTag = etag.Tag.AsSpan();
        // If-Match is evaluated before If-None-Match and uses strong comparison. A malformed
        // header returns 400, and no match returns 412 before any ETag header is set.
        if (context.Request.Headers.TryGetValue(Microsoft.Net.Http.Headers.HeaderNames.IfMatch, out var ifMatch))
        {
            if (!TryEvaluateEntityTags(ifMatch, strongTag, useStrongComparison: true, out var strongMatch))
                return ApiProblems.Create(context, 400, "INVALID_IF_MATCH", "If-Match must contain entity tags or a single wildcard.");
            if (!strongMatch)
                return ApiProblems.Create(
                    context, 412, "PRECONDITION_FAILED",
                    "If-Match does not match the current " + resource + ".");
        }
        var notModified = false;
        // If-None-Match uses weak comparison, so a W/-prefixed copy of the current tag also
        // produces 304. A syntax error returns 400.
        if (context.Request.Headers.TryGetValue(Microsoft.Net.Http.Headers.HeaderNames.IfNoneMatch, out var noneMatch) &&
            !TryEvaluateEntityTags(noneMatch, strongTag, useStrongComparison: false, out notModified))
            return ApiProblems.Create(context, 400, "INVALID_IF_NONE_MATCH", "If-None-Match must contain entity tags or a single wildcard.");
        // The ETag and the no-cache directive are set on both 200 and 304 responses.
        context.Response.GetTypedHeaders().ETag = etag;
        context.Response.Headers.CacheControl = "private, no-cache";
        return notModified ? ReadResponse.NotModified() : ReadResponse.JsonPayload(content);
    }

    /// <summary>
    /// Returns false on any syntax error. Otherwise it returns true when the header held a lone
    /// wildcard or at least one well-formed tag, and matches tells whether any tag counted as
    /// equal. An empty header has no tag, so it returns false and the caller answers 400.
    /// </summary>
    private static bool TryEvaluateEntityTags(
        Microsoft.Extensions.Primitives.StringValues values,
        ReadOnlySpan<char> currentStrongTag,
        bool useStrongComparison,
        out bool matches)
    {
        // The wildcard counts only as the sole header value after trimming spaces and tabs. A "*"
        // listed among tags fails later, because it does not start with a quote.
        matches = values.Count == 1 && values[0].AsSpan().Trim(" \t".AsSpan()).SequenceEqual("*".AsSpan());
        if (matches) return true;
        var valid = false;
        foreach (var raw in values)
        {
            ReadOnlySpan<char> remaining = raw;
            while (true)
            {
                // Leading commas and whitespace are skipped, so empty list elements such as
                // "a",,"b" are allowed.
                remaining = remaining.TrimStart(" \t,".AsSpan());
                if (remaining.IsEmpty) break;
                var weak = remaining.StartsWith("W/".AsSpan(), StringComparison.Ordinal);
                // The W/ prefix is removed before the quote check, so weak and strong forms
                // compare on the same quoted text.
                if (weak) remaining = remaining[2..];
                if (remaining.IsEmpty || remaining[0] != '"') return false;
                // IndexOf runs on the slice after the opening quote, and +1 maps the result back
                // into remaining. A missing closing quote gives -1 + 1 = 0, which fails the check
                // below.
                var closing = remaining[1..].IndexOf('"') + 1;
                if (closing <= 0)
                    return false;
                // Characters inside the quotes must be printable Latin-1. Control characters,
                // space, DEL and anything above U+00FF make the whole header invalid.
                foreach (var character in remaining[1..closing])
                    if (character <= ' ' || character > '\u00ff' || character == '\u007f')
                        return false;
                valid = true;
                // The comparison covers the quotes. For example, with current tag "CD" and the
                // header W/"CD", "AB", a strong comparison skips the weak first tag and finds no
                // match, while a weak comparison matches it.
                matches |= (!useStrongComparison || !weak) &&
                           remaining[..(closing + 1)].SequenceEqual(currentStrongTag);
                remaining = remaining[(closing + 1)..].TrimStart(" \t".AsSpan());
                // After a tag only a comma or the end may follow, so "a" "b" without a comma is a
                // syntax error.
                if (!remaining.IsEmpty && remaining[0] != ',') return false;
            }
        }
        return valid;
    }

    private static async Task<IResult> QueryClassAsync(
        string db,
        string id,
        HttpContext context,
        ILegasyAdapterProvider provider)
    {
        // The checks run in a fixed order: class id (400), content type (415), declared size
        // (413), deserialization, empty body, contract validation, and only then any adapter work.
        if (!TryParseClassId(id, out var classId))
            return InvalidClassId(context);
        var request = context.Request;
        // The query contract is the content-negotiated JSON document; anything else is
        // rejected before the body is deserialized or any native route is selected.
        if (!request.HasJsonContentType())
            return ApiProblems.ForHttpStatus(context, StatusCodes.Status415UnsupportedMediaType);
        // The pattern only matches a declared length. A null ContentLength passes, 16384 passes,
        // and 16385 returns 413.
        if (request.ContentLength is > MaxQueryBodyBytes)
            return ApiProblems.ForHttpStatus(context, StatusCodes.Status413PayloadTooLarge);
        QueryRequest? query;
        try
        {
            query = await request.ReadFromJsonAsync<QueryRequest>(context.RequestAborted);
        }
        catch (JsonException exception)
        {
            // The JSON path from the exception is passed on so the problem response can point at
            // the faulty member.
            return QueryValidation.InvalidJson(context, exception.Path);
        }
        catch (InvalidOperationException)
        {
            return ApiProblems.ForHttpStatus(context, StatusCodes.Status415UnsupportedMediaType);
        }
        // A body that is the JSON literal null deserializes to null and is reported as a missing
        // body, not as invalid JSON.
        if (query is null)
            return QueryValidation.MissingBody(context);
        if (QueryValidation.Validate(context, query) is { } validationResult)
            return validationResult;

        return await WithReadAsync(
            db,
            context,
            provider,
            classId,
            query,
            adapter => adapter.QueryAsync(classId, query, context.RequestAborted),
            value => NativeReadPayload.ReadQueryPage(value, query),
            page =>
            {
                // The page is checked against the request before it is recorded or returned; any
                // mismatch returns an invalid adapter response.
                if (!IsValidPage(page, query))
                    return ApiProblems.InvalidAdapterResponse(context);
                ReadAudit.For(context)?.NotePublication(classId);
                return ReadResponse.Json(page);
            });
    }

    /// <summary>
    /// Checks that an adapter page fits the request. Rows must be present with non-null values, the
    /// snapshot token must be valid, and the row count must not exceed PageSize. Any next cursor
    /// must be valid and differ from the cursor sent. A requested snapshot revision must be echoed
    /// back. The projection is compared against GroupCountBy when set, otherwise Fields. Record
    /// ids, total count and group counts must match what was asked.
    /// </summary>
    internal static bool IsValidPage(QueryPage? page, QueryRequest query) =>
        page is { Rows: not null } &&
        OpaqueQueryToken.IsValid(page.SnapshotRevision) &&
        page.Rows.Count <= query.PageSize &&
        (page.NextCursor is null ||
         (OpaqueQueryToken.IsValid(page.NextCursor) && page.NextCursor != query.Cursor)) &&
        (query.SnapshotRevision is null || page.SnapshotRevision == query.SnapshotRevision) &&
        page.Rows.All(row => row?.Values is not null) &&
        QueryProjection.Matches(query.GroupCountBy ?? query.Fields, page) &&
        page.HasExpectedRecordIds(query.IncludeRecordIds) &&
        page.HasExpectedTotalCount(query) &&
        page.HasExpectedGroupCounts(query);

    private static async Task<IResult> WithReadAsync<T>(
        string db,
        HttpContext context,
        ILegasyAdapterProvider provider,
        int classId,
        QueryRequest? query,
        Func<ILegasyAdapter, ValueTask<T>> read,
        Func<JsonElement?, T> decode,
        Func<T, IResult> render,
        int? recordId = null) where T : class
    {
        // A named-pipe provider that supports combined reads for this alias takes one round trip.
        // Access is checked first, then a single call reads, decodes and returns a session, and no
        // capability descriptor is consulted.
        if (provider is NamedPipeAdapterProvider { } named &&
            named.SupportsCombinedRead(db))
        {
            if (CheckAccess(db, context, provider) is { } unavailable)
                return unavailable;
            var (status, value, session) = await named.ReadCombinedAsync(
                db, context.User, classId, query, decode, context.RequestAborted,
                recordId);
            // Only the delivered read status gates the combined read.
            context.Response.Headers.CacheControl = "no-store";
            return NativeSessionResult.Bind(session, ReadUnavailable(context, status) ?? render(value));
        }
        return await WithAdapterAsync(db, context, provider, async (adapter, capabilities) =>
        {
            // Class model reads, which have neither a query nor a record id, gate on
            // MetadataStatus falling back to Status. Record and query reads gate on Status alone.
            // For example, a query with MetadataStatus MigrationRequired but Status Available
            // still goes ahead.
            var statusFailure =
                query is null && recordId is null
                    ? ReadUnavailable(
                        context,
                        capabilities.MetadataStatus ?? capabilities.Status)
                    : ReadUnavailable(
                        context,
                        capabilities.Status);
            if (statusFailure is not null)
                return statusFailure;
            // Each requested feature needs a non-null status for it. A ModelRevision, a
            // ReverseLink or a relative-day condition makes the request incompatible on this path
            // no matter what the descriptor reports.
            if ((query is not null || recordId is not null) &&
                ((recordId is not null && capabilities.ReadRecordStatus is null) ||
                 query?.ModelRevision is not null ||
                 query?.ReverseLink is not null ||
                 query?.HasOrderingCapability(
                     capabilities.QueryOrderingStatus,
                     capabilities.QueryGroupOrderingStatus) == false ||
                 (query?.IncludeRecordIds == true &&
                  capabilities.QueryRecordIdsStatus is null) ||
                 (query?.GroupCountBy is not null &&
                  capabilities.QueryGroupCountStatus is null) ||
                 (query?.GroupAggregates is not null &&
                  capabilities.QueryGroupAggregatesStatus is null) ||
                 (query?.Distinct == true &&
                  capabilities.QueryDistinctStatus is null) ||
                 (query?.IncludeTotalCount == true &&
                  capabilities.QueryTotalCountStatus is null) ||
                 (query?.Where is { } where &&
                  (where.UsesRelativeDay ||
                   !where.IsSupported(
                       capabilities.QueryStartsWithStatus,
                       capabilities.QueryContainsStatus,
                       capabilities.QueryNullFilterStatus,
                       capabilities.QueryConditionTreeStatus,
                       capabilities.QueryEqualityStatus,
                       capabilities.QueryRangeStatus,
                       capabilities.QueryReferenceEqualityStatus)))))
                return ApiProblems.AdapterIncompatible(context);
            // On this path the adapter's typed result goes straight to render, and decode is not
            // called.
            return render(await read(adapter));
        });
    }

    internal static async Task<IResult> WithAdapterAsync(
        string db,
        HttpContext context,
        ILegasyAdapterProvider provider,
        Func<ILegasyAdapter, DatabaseCapabilities, Task<IResult>> read,
        bool includeOperations = false)
    {
        // Access is checked before the adapter is resolved, so a failed check does not resolve an
        // adapter.
        if (CheckAccess(db, context, provider) is { } unavailable)
            return unavailable;
        var adapter = await provider.ResolveAsync(db, context.User, context.RequestAborted);
        // Resolution can still return null for a bound alias; that is reported as not configured
        // rather than incompatible.
        if (adapter is null)
            return ApiProblems.AdapterNotConfigured(context);
        // Capability and record states, including stable errors, may change as a
        // server migrates from broadly compatible metadata to native records.
        context.Response.Headers.CacheControl = "no-store";
        // ReadCapabilities throws LegacyAdapterException for a descriptor that breaks its
        // contract, and that exception propagates out of this method.
        var capabilities = ReadCapabilities(db, adapter, includeOperations);
        ReadAudit.For(context)?.NoteAdapter(
            capabilities.DbVersion, capabilities.AdapterVersion);
        var result = await read(adapter, capabilities);
        // The result is passed through BindDelivery together with the adapter that produced it.
        return NamedPipeAdapterProvider.BindDelivery(adapter, result);
    }

    // The fail-closed read doctrine: a descriptor that violates its versioned
    // contract is an invalid/incompatible adapter (stable 503), never impossible
    // state exposure behind a 500 or a silent capability downgrade.
    internal static DatabaseCapabilities ReadCapabilities(
        string database, ILegasyAdapter adapter, bool includeOperations)
    {
        var descriptor = adapter.Descriptor;
        // The contract version must equal the current one exactly, the adapter version must be
        // non-blank, and the capability set must validate; otherwise the adapter is reported
        // incompatible.
        if (descriptor.ContractVersion != ILegasyAdapter.CurrentContractVersion || string.IsNullOrWhiteSpace(descriptor.AdapterVersion) ||
            !descriptor.HasValidCapabilities())
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterIncompatible);
        // Enum.IsDefined rejects DbVersion values outside the declared members, such as an integer
        // cast to the enum, and reports them as an unrecognized native schema.
        if (!Enum.IsDefined(descriptor.DbVersion))
            throw new LegacyAdapterException(LegacyAdapterFailure.NativeSchemaUnrecognized);
        return new(
            database,
            descriptor.DbVersion,
            descriptor.AdapterVersion,
            descriptor.ContractVersion,
            descriptor.Status)
        {
            Operations = includeOperations
                ? DescribeOperations(
                    descriptor,
                    NamedPipeAdapterProvider.ReadProtocolVersion(adapter))
                : null,
            MetadataStatus = descriptor.MetadataStatus,
            ClassTreeStatus = descriptor.ClassTreeStatus,
            QueryOrderingStatus = descriptor.QueryOrderingStatus,
            QueryStartsWithStatus = descriptor.QueryStartsWithStatus,
            QueryContainsStatus = descriptor.QueryContainsStatus,
            QueryNullFilterStatus = descriptor.QueryNullFilterStatus,
            QueryConditionTreeStatus = descriptor.QueryConditionTreeStatus,
            QueryEqualityStatus = descriptor.QueryEqualityStatus,
            QueryRangeStatus = descriptor.QueryRangeStatus,
            QueryReferenceEqualityStatus = descriptor.QueryReferenceEqualityStatus,
            QueryTemporalComparisonStatus = descriptor.QueryTemporalComparisonStatus,
            QueryRecordIdsStatus = descriptor.QueryRecordIdsStatus,
            ReadRecordStatus = descriptor.ReadRecordStatus,
            QueryGroupCountStatus = descriptor.QueryGroupCountStatus,
            QueryGroupAggregatesStatus = descriptor.QueryGroupAggregatesStatus,
            QueryGroupOrderingStatus = descriptor.QueryGroupOrderingStatus,
            QueryDistinctStatus = descriptor.QueryDistinctStatus,
            QueryTotalCountStatus = descriptor.QueryTotalCountStatus,
            QueryNativeProjectionStatus = descriptor.QueryNativeProjectionStatus
        };
    }

    /// <summary>
    /// Reports each descriptor operation from its status and each transport operation
    /// from its status gated by the negotiated protocol that introduced the operation.
    /// </summary>
    private static IReadOnlyDictionary<string, OperationCapability> DescribeOperations(
        AdapterDescriptor descriptor, int? protocol)
    {
        // Descriptor operations take their status as is, in a dictionary keyed by ordinal name.
        // Transport operations keep their status only if the negotiated protocol is at least the
        // version that introduced them. For example, protocol 3 against an introducing version of
        // 4, or a null protocol, gives a null status.
        var operations = OperationCapabilityCatalog.DescriptorOperations(descriptor)
            .ToDictionary(
                entry => entry.Key,
                entry => OperationCapability.FromStatus(entry.Value),
                StringComparer.Ordinal);
        foreach (var (operation, status) in OperationCapabilityCatalog.TransportOperations(descriptor))
        {
            var introducedIn = operation switch
            {
                "getRelatedRecord" => NativePipeProtocol.RelatedRecordVersion,
                "queryClassRecords.projection" => NativePipeProtocol.QueryProjectionVersion,
                "queryClassRecords.relativeDay" => NativePipeProtocol.QueryRelativeDayVersion,
                "queryClassRecords.reverseLink" => NativePipeProtocol.ReverseLinkVersion,
                "queryClassRecords.filteredReverseLink" => NativePipeProtocol.FilteredReverseLinkVersion,
                _ => throw new InvalidOperationException("Unknown read operation.")
            };
            // Add throws if a transport operation shares a name with a descriptor operation
            // already in the map.
            operations.Add(
                operation,
                OperationCapability.FromStatus(protocol >= introducedIn
                    ? status
                    : null));
        }
        return operations;
    }

    /// <summary>
    /// Returns null when every check passes. Otherwise it returns the first failure, in this order:
    /// malformed alias (400), unbound alias (not configured), missing authenticated identity.
    /// </summary>
    private static IResult? CheckAccess(
        string db, HttpContext context, ILegasyAdapterProvider provider)
    {
        if (!IsDatabaseAlias(db)) return InvalidDatabaseAlias(context);
        if (!provider.IsBound(db)) return ApiProblems.AdapterNotConfigured(context);
        // The database is recorded in the audit before the identity check, so unauthenticated
        // requests for a bound alias are still recorded against it.
        ReadAudit.For(context)?.NoteDatabase(db);
        // At least one authenticated identity on the principal is enough.
        if (!context.User.Identities.Any(identity => identity.IsAuthenticated))
            return ApiProblems.IdentityNotEstablished(context);
        return null;
    }

    /// <summary>
    /// Only DatabaseUnavailable and MigrationRequired become 503 problems; every other status
    /// returns null and lets the read go on.
    /// </summary>
    internal static IResult? ReadUnavailable(HttpContext context, LegacyCapabilityStatus status) => status switch
    {
        LegacyCapabilityStatus.DatabaseUnavailable => ApiProblems.Create(
            context, 503, "DATABASE_UNAVAILABLE", "Reads are unavailable for this database."),
        LegacyCapabilityStatus.MigrationRequired => ApiProblems.Create(
            context,
            503,
            "MIGRATION_REQUIRED",
            "This database requires migration before reads are available."),
        _ => null
    };

    /// <summary>
    /// Only a leading sign is allowed, parsed with the invariant culture, and zero is rejected. For
    /// example, "-12" gives -12, while " 12", "1,000", "0" and "2147483648" all fail.
    /// </summary>
    internal static bool TryParseClassId(string id, out int classId) =>
        int.TryParse(id, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out classId)
        && classId != 0;

    internal static IResult InvalidClassId(HttpContext context) =>
        ApiProblems.Create(context, 400, "INVALID_CLASS_ID", "The class ID must be a nonzero 32-bit integer.");

    /// <summary>
    /// Shared by the missing, over-long and unparsable cases of the related-record link path.
    /// </summary>
    private static IResult InvalidLinkPath(HttpContext context) =>
        ApiProblems.Create(
            context,
            400,
            "INVALID_LINK_PATH",
            "Supply one to four linkAttributeId parameters with nonzero 32-bit attribute IDs " +
            "in traversal order.");

    private static IResult InvalidDatabaseAlias(HttpContext context) =>
        ApiProblems.Create(context, 400, "INVALID_DATABASE_ALIAS", "The database alias is invalid.");

    /// <summary>
    /// Alias syntax is decided entirely by LegacyDatabaseAlias.IsValid.
    /// </summary>
    internal static bool IsDatabaseAlias(string value) => LegacyDatabaseAlias.IsValid(value);
}
