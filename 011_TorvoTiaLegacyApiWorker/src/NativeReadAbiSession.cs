/*
 * Reads class models, query pages and single records through a native exchange entry point, with
 * JSON request and response bodies. Each operation goes through Invoke with an Operation code, a
 * class id and a UTF-8 payload, and comes back as a JsonElement. A published read first fetches
 * the class model and its digest and validates the request against that model. It then runs the
 * query and reads the class again to confirm nothing changed in between. The generation returned
 * by the first call is passed as the expected generation on every later call. Features are gated
 * by abiVersion and RequiresProviderObserver.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Worker;

public sealed partial class NativeReadAbiSession : INativeReadSession
{
    /// <summary>
    /// ABI thresholds compared against abiVersion. From PublicationAbi (5), ReadClass answers with
    /// a [model, digest] pair. From GuardedAbi (6), pages are decoded exactly, and reverse links
    /// and the class tree become available. ReadPublishedPage sends the raw QueryRequest only when
    /// the version is 1.
    /// </summary>
    public const uint CurrentAbiVersion = 2;
    internal const uint TargetAbiVersion = 3;
    internal const uint ExactVersionAbi = 4;
    internal const uint PublicationAbi = 5;
    internal const uint GuardedAbi = 6;
    private const int ProviderSessionLostStatus = 10;
    /// <summary>
    /// ThreadStatic gives every thread its own copy of this flag, and IsInvokingExchange reports
    /// only the calling thread's value.
    /// </summary>
    [ThreadStatic]
    private static bool invokingExchange;
    private readonly uint abiVersion;
    private readonly NativeTarget? expectedTarget;
    private readonly nint context;
    private readonly unsafe delegate* unmanaged[Cdecl]<nint, uint, int, byte*, uint, byte**, uint*, uint*, int> exchange;
    /// <summary>
    /// Holds the managed thread id of the thread that constructed the session.
    /// </summary>
    private readonly int ownerThread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Read through Volatile.Read in HasLostNativeSession, so a reader on another thread sees the
    /// latest stored value.
    /// </summary>
    private bool nativeSessionLost;

    /// <summary>
    /// Operation codes passed as a uint to the native exchange.
    /// </summary>
    private enum Operation : uint
    {
        Describe = 1,
        ReadClass = 2,
        Query = 3,
        InspectTarget = 4,
        ReadClassTree = 5
    }

    internal static bool IsInvokingExchange => invokingExchange;
    /// <summary>
    /// Accepts versions 1 through GuardedAbi inclusive, so 0 and 7 are both rejected.
    /// </summary>
    internal static bool Supports(uint version) => version is >= 1 and <= GuardedAbi;
    internal bool UsesLiveCapabilities => abiVersion >= GuardedAbi;
    internal bool RequiresProviderObserver { get; }
    internal bool HasLostNativeSession => Volatile.Read(in nativeSessionLost);
    internal uint? DatabaseRevision => expectedTarget?.DatabaseRevision;
    /// <summary>
    /// Accepts 9000 through 12999; 13000 itself falls outside the range.
    /// </summary>
    internal static bool IsDatabaseRevision(uint revision) => revision is >= 9000 and < 13000;
    internal string TargetFingerprint { get; }

    /// <summary>
    /// Public entry point with no expected target, so GetState skips target verification and goes
    /// straight to Describe.
    /// </summary>
    public NativeReadAbiSession(uint abiVersion, nint context, nint exchange)
        : this(abiVersion, context, exchange, expectedTarget: null, ownsContext: false)
    {
    }

    /// <summary>
    /// Runs without cancellation, without a lifetime check and without pinning a generation.
    /// </summary>
    public NativeReadSessionState GetState()
    {
        return GetState(default, verifyLifetime: null, expectedGeneration: null);
    }

    NativeReadSessionState INativeReadSession.GetState(
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint? expectedGeneration)
        => GetState(cancellationToken, verifyLifetime, expectedGeneration);

    /// <summary>
    /// When a target is expected, the InspectTarget call runs first and returns a generation. That
    /// generation becomes the expected generation for the Describe call, so both calls are tied to
    /// one generation. The descriptor JSON is decoded into the returned state.
    /// </summary>
    private NativeReadSessionState GetState(
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint? expectedGeneration)
    {
        try
        {
            if (expectedTarget is not null)
            {
                expectedGeneration = VerifyTarget(
                    expectedTarget,
                    cancellationToken,
                    verifyLifetime,
                    expectedGeneration);
            }

            var descriptor = Invoke(Operation.Describe, 0, ReadOnlySpan<byte>.Empty,
                cancellationToken, out var generation, verifyLifetime, expectedGeneration);
            return new NativeReadSessionState(generation, NativeReadPayload.ReadDescriptor(descriptor));
        }
        catch (LegacyAdapterException exception)
            when (exception.Failure == LegacyAdapterFailure.InvalidSource)
        {
            // A server or catalog mismatch (InvalidSource) is reported as a null state rather than
            // an exception. DatabaseRevisionMismatch and every other failure still propagate.
            return null;
        }
    }

    /// <summary>
    /// InspectTarget must answer with [server, catalog], or [server, catalog, revision] when a
    /// revision is expected. A wrong array length counts as a malformed response. A name mismatch
    /// raises InvalidSource, and a revision mismatch raises DatabaseRevisionMismatch. The
    /// generation of the inspect call is returned.
    /// </summary>
    private uint VerifyTarget(
        NativeTarget expected,
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint? expectedGeneration)
    {
        var response = Invoke(
            Operation.InspectTarget,
            0,
            ReadOnlySpan<byte>.Empty,
            cancellationToken,
            out var generation,
            verifyLifetime,
            expectedGeneration);
        // A target created with DatabaseRevision 9100 expects three elements; one without a
        // revision expects exactly two, so an unexpected third element is rejected.
        var expectedLength = expected.DatabaseRevision is null ? 2 : 3;
        if (response.ValueKind != JsonValueKind.Array || response.GetArrayLength() != expectedLength)
            throw NativeReadPayload.InvalidResponse();

        var server = ReadTargetName(response[0]);
        var catalog = ReadTargetName(response[1]);
        // Ordinal comparison, so names that differ only in letter case do not match.
        if (!string.Equals(expected.Server, server, StringComparison.Ordinal) ||
            !string.Equals(expected.Catalog, catalog, StringComparison.Ordinal))
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.InvalidSource);
        }

        if (expected.DatabaseRevision is { } expectedRevision)
        {
            var revision = response[2];
            // TryGetUInt32 fails for negative, fractional or too-large numbers, and each of these
            // counts as a malformed response.
            if (revision.ValueKind != JsonValueKind.Number || !revision.TryGetUInt32(out var value))
                throw NativeReadPayload.InvalidResponse();
            if (value != expectedRevision)
                throw new LegacyAdapterException(LegacyAdapterFailure.DatabaseRevisionMismatch);
        }

        return generation;
    }

    /// <summary>
    /// The value must be a JSON string that passes NativeReadPayload.IsTargetName. An
    /// InvalidOperationException raised while reading it is also turned into the malformed-response
    /// failure.
    /// </summary>
    private static string ReadTargetName(JsonElement value)
    {
        try
        {
            if (value.ValueKind != JsonValueKind.String ||
                value.GetString() is not { } text ||
                !NativeReadPayload.IsTargetName(text))
            {
                throw NativeReadPayload.InvalidResponse();
            }

            return text;
        }
        catch (InvalidOperationException)
        {
            throw NativeReadPayload.InvalidResponse();
        }
    }

    /// <summary>
    /// Public overload without a lifetime check or expected generation; it returns only the model
    /// and drops the digest.
    /// </summary>
    public ClassModel ReadClass(int classId, CancellationToken cancellationToken)
    {
        return ReadClass(classId, cancellationToken, null, null);
    }

    ClassModel INativeReadSession.ReadClass(
        int classId,
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint expectedGeneration)
        => ReadClass(classId, cancellationToken, verifyLifetime, expectedGeneration);

    private ClassModel ReadClass(
        int classId,
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint? expectedGeneration)
    {
        // A class id of 0 throws ArgumentOutOfRangeException; negative ids pass this check.
        ArgumentOutOfRangeException.ThrowIfZero(classId);
        return ReadPublishedClass(
            classId,
            cancellationToken,
            out _,
            verifyLifetime,
            expectedGeneration).Model;
    }

    /// <summary>
    /// Public page read with no continuation publication and with TemporalFields and
    /// ReferenceValues as the read support. The page is then checked against the request by
    /// ValidatePage.
    /// </summary>
    public QueryPage ReadPage(int classId, QueryRequest request, CancellationToken cancellationToken)
    {
        return NativeWorkerProtocol.ValidatePage(request, ReadPublishedPage(
            classId,
            request,
            null,
            cancellationToken,
            null,
            null,
            PublishedReadSupport.TemporalFields | PublishedReadSupport.ReferenceValues,
            null).Page);
    }

    NativePublishedPage INativeReadSession.ReadPublishedPage(
        int classId,
        QueryRequest request,
        byte[]? expectedPublication,
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint expectedGeneration,
        PublishedReadSupport readSupport,
        int? recordId)
        => ReadPublishedPage(
            classId,
            request,
            expectedPublication,
            cancellationToken,
            verifyLifetime,
            expectedGeneration,
            readSupport,
            recordId);

    /// <summary>
    /// Validates the request shape and applies capability gates, then reads the class publication
    /// and resolves any reverse link. It builds the filter and projection next, verifies the
    /// reverse target record and sends the query. Afterwards it re-reads the involved classes to
    /// detect schema or digest changes and decodes the page against the projected model.
    /// </summary>
    private NativePublishedPage ReadPublishedPage(
        int classId,
        QueryRequest request,
        byte[]? expectedPublication,
        CancellationToken cancellationToken,
        Action? verifyLifetime = null,
        uint? expectedGeneration = null,
        PublishedReadSupport readSupport = PublishedReadSupport.TemporalFields | PublishedReadSupport.ReferenceValues,
        int? recordId = null)
    {
        ArgumentOutOfRangeException.ThrowIfZero(classId);
        cancellationToken.ThrowIfCancellationRequested();
        if (!NativeWorkerProtocol.IsQueryValid(request))
            throw new LegacyAdapterException(LegacyAdapterFailure.InvalidRequest);
        var groupCountBy = request.GroupCountBy;
        if (!request.HasValidGroupCountOptions())
            throw new LegacyAdapterException(LegacyAdapterFailure.InvalidProjection);
        if (!request.HasValidOrdering())
            throw new LegacyAdapterException(LegacyAdapterFailure.InvalidOrdering);
        // When grouping, the group-by fields replace the requested fields as the projection.
        var fields = groupCountBy ?? request.Fields;
        // Native projection is used only without grouping, without Distinct, and when the caller's
        // read support includes NativeProjection.
        var nativeProjectionFields = groupCountBy is null &&
            !request.Distinct &&
            readSupport.HasFlag(PublishedReadSupport.NativeProjection)
            ? fields
            : null;
        var order = request.OrderBy;
        var condition = request.Where;
        var reverse = request.ReverseLink;
        if (!request.HasValidFilter())
            throw new LegacyAdapterException(LegacyAdapterFailure.InvalidQuery);
        // Reverse links need the provider observer, ABI 6 or later and the ReverseLinks support
        // flag. They cannot be combined with a single-record read.
        if (reverse is not null &&
            (!RequiresProviderObserver || abiVersion < GuardedAbi ||
             !readSupport.HasFlag(PublishedReadSupport.ReverseLinks) ||
             recordId.HasValue))
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.UnsupportedCapability);
        }
        // Any model pin, projection, ordering, filter, record ids, Distinct or total count needs
        // the provider observer. Without it, only a plain page request passes.
        if ((request.ModelRevision is not null || fields is not null || order is not null ||
             condition is not null || request.IncludeRecordIds || request.Distinct ||
             request.IncludeTotalCount) && !RequiresProviderObserver)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.UnsupportedCapability);
        }

        // This first class read yields the generation that every later call in this method passes
        // as its expected generation.
        var publication = ReadPublishedClass(
            classId,
            cancellationToken,
            out var generation,
            verifyLifetime,
            expectedGeneration);
        // A model revision mismatch is reported as ModelRevisionMismatch on a first page, and as
        // StaleCursor when a cursor is continuing an earlier page.
        if (request.ModelRevision is { } expected && expected != publication.Model.ModelRevision)
            throw new LegacyAdapterException(
                request.Cursor is null ? LegacyAdapterFailure.ModelRevisionMismatch : LegacyAdapterFailure.StaleCursor);
        NativePublishedPage.ReverseLinkPublication? reversePublication = null;
        if (reverse is not null)
        {
            // A link that points back at the same class reuses the publication already read
            // instead of reading it again.
            var target = reverse.TargetClassId == classId
                ? publication
                : ReadPublishedClass(reverse.TargetClassId, cancellationToken, out _,
                    verifyLifetime, generation);
            reversePublication = new NativePublishedPage.ReverseLinkPublication(
                reverse,
                target.Model,
                target.Digest);
        }

        if (request.Distinct && publication.Model.Fields.Count == 0)
            throw new LegacyAdapterException(LegacyAdapterFailure.InvalidProjection);
        object[]? preparedFilter;
        // Only relative-day conditions are mapped here, before continuation verification. During a
        // continuation (expectedPublication set), an InvalidQuery from this mapping is reported as
        // StaleCursor.
        try
        {
            preparedFilter = condition is { UsesRelativeDay: true }
                ? MapCondition(condition, publication.Model, readSupport)
                : null;
        }
        catch (LegacyAdapterException exception)
            when (expectedPublication is not null &&
                  exception.Failure == LegacyAdapterFailure.InvalidQuery)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.StaleCursor);
        }
        // The continuation check receives every input that shapes the result, and the digest it
        // returns is attached to the finished page.
        var digest = NativePublishedPage.VerifyContinuation(
            publication.Model,
            expectedPublication,
            publication.Digest,
            fields,
            order,
            condition,
            request.IncludeRecordIds,
            request.Distinct,
            request.IncludeTotalCount,
            preparedFilter,
            reversePublication,
            nativeProjectionFields is not null,
            groupCountBy,
            request.GroupAggregates);
        NativePublishedPage.VerifyFieldTypes(publication.Model, readSupport);
        // A condition tree is built when it was prepared above, or when reverse links, native
        // projection, grouping, Distinct, a group condition or a typed comparison is involved.
        // Otherwise filter stays null and the simple single-field forms are used in the query
        // below.
        var filter = preparedFilter ?? (condition is not null &&
                (reversePublication is not null ||
                nativeProjectionFields is not null ||
                groupCountBy is not null ||
                request.Distinct ||
                condition.IsGroup ||
                condition.IsTypedComparison)
            ? MapCondition(condition, publication.Model, readSupport)
            : null);
        if (reversePublication is not null)
        {
            var reverseFilter = MapCondition(
                ResolveReverseFilter(classId, publication.Model, reversePublication),
                publication.Model,
                readSupport);
            // The reverse-link filter is combined with any user filter as ["and", reverseFilter,
            // filter].
            filter = filter is null ? reverseFilter : new object[] { "and", reverseFilter, filter };
        }
        // Without a condition tree, the condition must resolve to one field, and its attribute id
        // feeds the single-field filter forms. The value stays 0 when there is no condition or
        // when a tree is used.
        var filterAttribute = condition is not null && filter is null
            ? ResolveFilterField(condition, publication.Model).AttributeId!.Value
            : 0;
        HashSet<string>? outputFields = null;
        if (fields is not null || order is not null)
        {
            // Every requested field and every ordering term must name a field of the published
            // model.
            var visible = publication.Model.Fields.Select(field => field.Name).ToHashSet(StringComparer.Ordinal);
            if (fields is not null &&
                !fields.All(visible.Contains))
            {
                throw new LegacyAdapterException(LegacyAdapterFailure.InvalidProjection);
            }
            // Each group key must have an attribute id, and no two keys may share one.
            if (groupCountBy is not null)
            {
                var keys = publication.Model.Fields.Where(field => fields.Contains(field.Name, StringComparer.Ordinal)).ToArray();
                if (keys.Any(key => key.AttributeId is null) ||
                    keys.Select(key => key.AttributeId).Distinct().Count() != keys.Length)
                {
                    throw new LegacyAdapterException(LegacyAdapterFailure.InvalidProjection);
                }
            }
            if (order is not null && !order.All(term => visible.Contains(term.Field)))
                throw new LegacyAdapterException(LegacyAdapterFailure.InvalidOrdering);
            // Stays null when only ordering was requested, so the full model is kept for decoding.
            outputFields = fields?.ToHashSet(StringComparer.Ordinal);
        }
        // Each aggregate becomes [operation, attributeId], as checked by MapAggregate.
        object[][]? groupAggregates = request.GroupAggregates is null
            ? null
            : request.GroupAggregates
                .Select(term => MapAggregate(term, publication.Model))
                .ToArray();

        // Confirms the reverse-link target record exists before querying; ReadPublishedRecord
        // raises RecordNotFound if it does not.
        if (reverse is not null)
        {
            VerifyReverseTarget(reversePublication!, cancellationToken, verifyLifetime,
                generation, readSupport);
        }

        // For ABI 1 the QueryRequest is serialized as is; later versions send a PublishedQuery.
        // For example, a "startsWith" condition on attribute 7 with value "Ab" and no tree sends
        // TextPrefix [7, "Ab"]. A Distinct request sends the projected fields, or an empty list
        // when none were named.
        JsonElement response = abiVersion != 1
            ? InvokePublishedQuery(classId, new PublishedQuery(
                request.PageSize,
                request.Cursor,
                request.SnapshotRevision,
                publication.Model.ModelRevision,
                publication.Digest,
                order?.Select(term => new[] { term.Field, term.Direction }).ToArray(),
                filter is null && condition?.Op == "startsWith"
                    ? new object[] { filterAttribute, condition!.Value }
                    : null,
                filter is null && condition?.Op == "contains"
                    ? new object[] { filterAttribute, condition!.Value }
                    : null,
                filter is null && condition is { IsNullTest: true }
                    ? new object[] { filterAttribute, condition.Op == "isNull" }
                    : null,
                filter,
                request.IncludeRecordIds,
                recordId,
                request.Distinct ? fields ?? Array.Empty<string>() : null,
                request.IncludeTotalCount,
                nativeProjectionFields,
                groupCountBy,
                groupAggregates),
                cancellationToken, verifyLifetime, generation)
            : Invoke(Operation.Query, classId,
                JsonSerializer.SerializeToUtf8Bytes(request, NativeWorkerProtocol.Json),
                cancellationToken, out _, verifyLifetime, generation);

        // Reading the class again after the query lets VerifyUnchanged compare the model and learn
        // whether the digest moved while the page was produced.
        var publishedCurrent = ReadPublishedClass(
            classId,
            cancellationToken,
            out _,
            verifyLifetime,
            generation);
        NativePublishedPage.VerifyUnchanged(
            publication.Model,
            publishedCurrent.Model,
            request,
            publication.Digest != publishedCurrent.Digest);
        // A reverse-link target in another class is checked for change in the same way.
        if (reversePublication is not null && reversePublication.Link.TargetClassId != classId)
        {
            var target = ReadPublishedClass(
                reversePublication.Link.TargetClassId,
                cancellationToken,
                out _,
                verifyLifetime,
                generation);
            NativePublishedPage.VerifyUnchanged(
                reversePublication.Target,
                target.Model,
                request,
                reversePublication.Digest != target.Digest);
        }
        // The model is narrowed to the output fields only for Distinct, native projection or
        // grouping. Otherwise rows are decoded against every published field.
        var projectedModel = (request.Distinct || nativeProjectionFields is not null || groupCountBy is not null) && outputFields is not null
            ? publication.Model with
            {
                Fields = publication.Model.Fields
                    .Where(field => outputFields.Contains(field.Name)).ToArray()
            }
            : publication.Model;
        // From GuardedAbi on, the exact decoder also receives the output fields and the request;
        // older versions use the plain page decoder.
        return new NativePublishedPage(
            abiVersion >= GuardedAbi
                ? NativeReadPayload.ReadExactQueryPage(response, projectedModel, outputFields, request)
                : NativeReadPayload.ReadPage(response, projectedModel),
            digest);
    }

    /// <summary>
    /// The field must exist by name, carry an attribute id and be of Integer type, and its
    /// attribute id must belong to exactly one field. For example, a sum over a Text field raises
    /// InvalidProjection. SingleOrDefault throws if two fields share the name.
    /// </summary>
    private static object[] MapAggregate(QueryAggregate term, ClassModel publication)
    {
        var field = publication.Fields.SingleOrDefault(field => field.Name == term.Field);
        if (field?.AttributeId is not { } attributeId ||
            field.Type is not LegacyFieldType.Integer ||
            publication.Fields.Count(candidate => candidate.AttributeId == attributeId) != 1)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.InvalidProjection);
        }
        return new object[] { term.Operation, attributeId };
    }

    /// <summary>
    /// Source and target must share one model revision, or SchemaChanged is raised. The target must
    /// list a reverse reference from this class on the link attribute, and the source must list the
    /// matching forward reference. The result is a reference-equality condition whose attribute id
    /// is written as an invariant string and compared with the target record id.
    /// </summary>
    private static QueryCondition ResolveReverseFilter(
        int classId,
        ClassModel source,
        NativePublishedPage.ReverseLinkPublication reverse)
    {
        if (!string.Equals(
                source.ModelRevision,
                reverse.Target.ModelRevision,
                StringComparison.Ordinal))
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.SchemaChanged);
        }
        var link = reverse.Link;
        var hasReverse = reverse.Target.ReverseReferences?.Any(reference =>
            reference.AttributeId == link.LinkAttributeId &&
            reference.SourceClassId == classId) == true;
        var hasSource = source.References?.Any(reference =>
            reference.AttributeId == link.LinkAttributeId &&
            reference.TargetClassId == link.TargetClassId) == true;
        if (!hasReverse || !hasSource)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.InvalidQuery);
        }
        return QueryCondition.ReferenceEqual(
            link.LinkAttributeId.ToString(CultureInfo.InvariantCulture),
            link.TargetRecordId);
    }

    /// <summary>
    /// Reads the linked target record with one single-record query against the target publication
    /// and its digest.
    /// </summary>
    private void VerifyReverseTarget(
        NativePublishedPage.ReverseLinkPublication reverse,
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint generation,
        PublishedReadSupport readSupport)
    {
        var link = reverse.Link;
        ReadPublishedRecord(
            link.TargetRecordId,
            reverse.Target,
            reverse.Digest,
            cancellationToken,
            verifyLifetime,
            generation,
            readSupport);
    }

    /// <summary>
    /// Follows a chain of link attributes from one record to the record it finally points to. For
    /// example, class 10 record 5 with links [3] uses class 10's reference on attribute 3 to a
    /// target class; the record's link field holds 42, so record 42 of that class is read.
    /// Publications are cached per class and must share one model revision. Afterwards every cached
    /// class is re-read and checked for change. NotFound is reported as Unavailable.
    /// </summary>
    internal RelatedRecord ReadRelatedRecord(
        int classId,
        int recordId,
        IReadOnlyList<int> linkAttributeIds,
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint generation)
    {
        var publications = new Dictionary<int, (ClassModel Model, string Digest)>();
        string? revision = null;
        (ClassModel Model, string Digest) Get(int id)
        {
            if (publications.TryGetValue(id, out var existing)) return existing;
            var publication = ReadPublishedClass(
                id,
                cancellationToken,
                out _,
                verifyLifetime,
                generation);
            // The first publication read sets the model revision that every later class must
            // match.
            revision ??= publication.Model.ModelRevision;
            if (revision != publication.Model.ModelRevision)
                throw new LegacyAdapterException(LegacyAdapterFailure.SchemaChanged);
            publications.Add(id, publication);
            return publication;
        }

        try
        {
            foreach (var attributeId in linkAttributeIds)
            {
                var source = Get(classId);
                var candidates = source.Model.References?
                    .Where(reference => reference.AttributeId == attributeId)
                    .Take(2)
                    .ToArray();
                // Exactly one reference must use the attribute, and a Reference-typed field with
                // the same attribute id and the reference's field name must exist. Otherwise the
                // chain counts as a missing record.
                if (candidates is not { Length: 1 } ||
                    !source.Model.Fields.Any(field =>
                        field.AttributeId == attributeId &&
                        field.Name == candidates[0].FieldName &&
                        field.Type == LegacyFieldType.Reference))
                {
                    throw new LegacyAdapterException(LegacyAdapterFailure.RecordNotFound);
                }

                var reference = candidates[0];
                var sourceRecord = ReadPublishedRecord(
                    recordId,
                    source.Model,
                    source.Digest,
                    cancellationToken,
                    verifyLifetime,
                    generation,
                    PublishedReadSupport.All);
                // A null link value ends the chain with RecordNotFound.
                var nextId = sourceRecord.Values[reference.FieldName].GetInteger();
                if (nextId is null)
                    throw new LegacyAdapterException(LegacyAdapterFailure.RecordNotFound);
                classId = reference.TargetClassId;
                // The checked cast throws OverflowException when the stored id does not fit in an
                // int.
                recordId = checked((int)nextId.Value);
            }

            var target = Get(classId);
            var record = ReadPublishedRecord(
                recordId,
                target.Model,
                target.Digest,
                cancellationToken,
                verifyLifetime,
                generation,
                PublishedReadSupport.All);
            // VerifyUnchanged needs a request, and a page-size-1 request serves for this
            // record-level check.
            var placeholderRequest = new QueryRequest(1);
            foreach (var kvp in publications)
            {
                var current = ReadPublishedClass(
                    kvp.Key,
                    cancellationToken,
                    out _,
                    verifyLifetime,
                    generation);
                NativePublishedPage.VerifyUnchanged(
                    kvp.Value.Model,
                    current.Model,
                    placeholderRequest,
                    kvp.Value.Digest != current.Digest);
            }
            return new RelatedRecord(classId, record);
        }
        catch (LegacyAdapterException exception) when (exception.Failure == LegacyAdapterFailure.NotFound)
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.Unavailable);
        }
    }

    /// <summary>
    /// Sends a page-size-1 query pinned to the record id with record ids included. The answer must
    /// carry a valid snapshot token and no next cursor. Zero rows means RecordNotFound, and
    /// anything other than one row with the requested id counts as a malformed response.
    /// </summary>
    private LegacyRecord ReadPublishedRecord(
        int recordId,
        ClassModel publication,
        string digest,
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint generation,
        PublishedReadSupport readSupport)
    {
        NativePublishedPage.VerifyFieldTypes(publication, readSupport);
        var page = NativeReadPayload.ReadExactPage(
            InvokePublishedQuery(
                publication.Id,
                new PublishedQuery(
                    PageSize: 1,
                    Cursor: null,
                    SnapshotRevision: null,
                    publication.ModelRevision,
                    digest,
                    OrderBy: null,
                    TextPrefix: null,
                    TextContains: null,
                    NullFilter: null,
                    ConditionTree: null,
                    IncludeRecordIds: true,
                    recordId,
                    null,
                    IncludeTotalCount: false),
                cancellationToken,
                verifyLifetime,
                generation),
            publication,
            null,
            includeRecordIds: true);
        if (!OpaqueQueryToken.IsValid(page.SnapshotRevision) || page.NextCursor is not null)
            throw NativeReadPayload.InvalidResponse();
        if (page.Rows.Count == 0)
            throw new LegacyAdapterException(LegacyAdapterFailure.RecordNotFound);
        if (page.Rows is not [{ Id: var rowId, Values: var values }] || rowId != recordId)
            throw NativeReadPayload.InvalidResponse();
        return new LegacyRecord(recordId, values);
    }

    /// <summary>
    /// Serializes the query with the worker's shared JSON options and sends it as a Query operation
    /// for the class.
    /// </summary>
    private JsonElement InvokePublishedQuery(
        int classId,
        PublishedQuery query,
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint generation)
    {
        return Invoke(
            Operation.Query,
            classId,
            JsonSerializer.SerializeToUtf8Bytes(query, NativeWorkerProtocol.Json),
            cancellationToken,
            out _,
            verifyLifetime,
            generation);
    }

    /// <summary>
    /// Wire shape of a published query. Null members are left out, and the two bools are written
    /// only when true. DistinctFields goes out under the name "distinct", and the trailing
    /// projection, group-by and aggregate members default to null.
    /// </summary>
    private sealed record PublishedQuery(
        int PageSize,
        string? Cursor,
        string? SnapshotRevision,
        string ModelRevision,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string PublicationDigest,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string[][]? OrderBy,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        object[]? TextPrefix,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        object[]? TextContains,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        object[]? NullFilter,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        object[]? ConditionTree,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        bool IncludeRecordIds,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        int? RecordId,
        [property: System.Text.Json.Serialization.JsonPropertyName("distinct")]
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? DistinctFields,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        bool IncludeTotalCount,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? Fields = null,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? GroupCountBy = null,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        object[][]? GroupAggregates = null);

    /// <summary>
    /// The server and catalog a session must be bound to, with an optional database revision that
    /// is checked only when it is set.
    /// </summary>
    internal sealed record NativeTarget(string Server, string Catalog, uint? DatabaseRevision = null);

    /// <summary>
    /// Holds the session context, a guard context and an unmanaged cdecl callback that takes a
    /// context and returns an int.
    /// </summary>
    private struct GuardedCall
    {
        public nint SessionContext;
        public nint GuardContext;
        public unsafe delegate* unmanaged[Cdecl]<nint, int> CanContinue;
    }

    /// <summary>
    /// Once cancellation is requested or verifyLifetime throws, Check returns false and sets
    /// Stopped. Later calls return false straight away without checking again.
    /// </summary>
    private sealed class ExchangeGuard
    {
        private CancellationToken cancellationToken;
        private Action? verifyLifetime;

        public ExchangeGuard(CancellationToken cancellationToken, Action? verifyLifetime)
        {
            this.cancellationToken = cancellationToken;
            this.verifyLifetime = verifyLifetime;
        }

        public bool Stopped { get; private set; }

        public bool Check()
        {
            if (Stopped) return false;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                verifyLifetime?.Invoke();
                return true;
            }
            catch (Exception)
            {
                Stopped = true;
                return false;
            }
        }
    }

    /// <summary>
    /// Callable from native code with the cdecl convention. The context is a GCHandle pointer to an
    /// ExchangeGuard, and the result is 1 to continue or 0 to stop. Any exception, such as an
    /// invalid handle or a target of the wrong type, also yields 0.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int CanContinue(nint context)
    {
        try
        {
            var handle = GCHandle.FromIntPtr(context);
            return ((ExchangeGuard)handle.Target!).Check() ? 1 : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// The condition's attribute id must match exactly one field, and the operator must suit that
    /// field's type. Range operators need a range literal for the type, "refEq" needs a published
    /// reference on the field and "onRelativeDay" needs a Date. Null tests accept any type, and
    /// every other operator, such as "startsWith", requires Text.
    /// </summary>
    private static ClassField ResolveFilterField(QueryCondition condition, ClassModel publication)
    {
        if (!condition.TryGetAttributeId(out var attributeId) ||
            publication.Fields.Where(field => field.AttributeId == attributeId).Take(2).ToArray() is not [var field] ||
            condition.Op switch
            {
                "eq" => !condition.HasEqualityLiteralFor(field.Type),
                "lt" or "gt" or "lte" or "gte" => !condition.HasRangeLiteralFor(field.Type),
                "refEq" => publication.References?.Any(reference =>
                    reference.AttributeId == field.AttributeId && reference.FieldName == field.Name) != true,
                "onRelativeDay" => field.Type != LegacyFieldType.Date,
                "isNull" or "isNotNull" => false,
                _ => field.Type != LegacyFieldType.Text
            })
        {
            throw new LegacyAdapterException(LegacyAdapterFailure.InvalidQuery);
        }

        return field;
    }

    /// <summary>
    /// Builds a nested array tree recursively. A group becomes [op, term1, term2, ...], for example
    /// ["and", [...], [...]]. Leaves take one of these forms: [op, attr, literal] for refEq, ["eq",
    /// attr, type, date] for a relative day, [op, attr, type, literal] for a typed comparison, [op,
    /// attr] for a null test, and otherwise [op, [attr, value]].
    /// </summary>
    private static object[] MapCondition(
        QueryCondition condition,
        ClassModel publication,
        PublishedReadSupport readSupport)
    {
        if (!condition.IsGroup)
        {
            var field = ResolveFilterField(condition, publication);
            var attributeId = field.AttributeId!.Value;
            if (condition.Op == "refEq")
            {
                return new object[] { condition.Op, attributeId, condition.Literal!.Value };
            }
            if (condition.RelativeDay is { } relativeDay)
            {
                if (!readSupport.HasFlag(PublishedReadSupport.TemporalComparisons))
                    throw new LegacyAdapterException(LegacyAdapterFailure.UnsupportedCapability);
                DateOnly date = default;
                if (!relativeDay.TryResolve(out date))
                    throw new LegacyAdapterException(LegacyAdapterFailure.InvalidQuery);
                // The resolved day is written with the invariant culture as a four-digit year,
                // month and day joined by hyphens and compared with "eq".
                return new object[] { "eq", attributeId, field.Type, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
            }
            if (condition.IsTypedComparison)
            {
                // Only temporal field types need the TemporalComparisons flag; other typed
                // comparisons pass without it.
                if (NativePublishedPage.IsTemporal(field.Type))
                {
                    if (!readSupport.HasFlag(PublishedReadSupport.TemporalComparisons))
                        throw new LegacyAdapterException(LegacyAdapterFailure.UnsupportedCapability);
                }
                return new object[] { condition.Op, attributeId, field.Type, condition.Literal!.Value };
            }
            return condition.IsNullTest
                ? new object[] { condition.Op, attributeId }
                : new object[] { condition.Op, new object[] { attributeId, condition.Value } };
        }
        var terms = condition.Terms!;
        var result = new object[terms.Count + 1];
        result[0] = condition.Op;
        for (var index = 0; index < terms.Count; index++)
        {
            result[index + 1] = MapCondition(terms[index], publication, readSupport);
        }
        return result;
    }

    /// <summary>
    /// Below PublicationAbi the response is the model itself and no digest is returned. From that
    /// version on, the response must be [model, digest], with a digest of exactly 64 characters,
    /// each a digit or a lowercase hex letter. Any other shape counts as a malformed response.
    /// </summary>
    private (ClassModel Model, string Digest) ReadPublishedClass(
        int classId,
        CancellationToken cancellationToken,
        out uint generation,
        Action? verifyLifetime,
        uint? expectedGeneration)
    {
        var response = Invoke(
            Operation.ReadClass,
            classId,
            ReadOnlySpan<byte>.Empty,
            cancellationToken,
            out generation,
            verifyLifetime,
            expectedGeneration);
        if (abiVersion < PublicationAbi)
            return (DecodeModel(response), null);
        if (response.ValueKind != JsonValueKind.Array ||
            response.GetArrayLength() != 2 ||
            response[1].ValueKind != JsonValueKind.String)
        {
            throw NativeReadPayload.InvalidResponse();
        }
        string digest;
        try
        {
            digest = response[1].GetString()!;
        }
        catch (InvalidOperationException)
        {
            throw NativeReadPayload.InvalidResponse();
        }
        // Uppercase hex letters such as 'A' are rejected, as is a digest of 63 or 65 characters.
        if (digest.Length != 64 ||
            digest.Any(character => !char.IsAsciiDigit(character) &&
                                     character is < 'a' or > 'f'))
        {
            throw NativeReadPayload.InvalidResponse();
        }
        return (DecodeModel(response[0]), digest);

        // Decoding a model that contains Reference fields raises UnsupportedCapability when the
        // provider observer is not required.
        ClassModel DecodeModel(JsonElement value)
        {
            var decoded = NativeReadPayload.ReadClass(value, classId);
            if (!RequiresProviderObserver && decoded.Fields.Any(field => field.Type == LegacyFieldType.Reference))
                throw new LegacyAdapterException(LegacyAdapterFailure.UnsupportedCapability);
            return decoded;
        }
    }

    /// <summary>
    /// Available only from GuardedAbi on; the tree call uses the caller's expected generation and
    /// discards the generation it returns.
    /// </summary>
    internal ClassTree ReadClassTree(
        CancellationToken cancellationToken,
        Action? verifyLifetime,
        uint expectedGeneration)
    {
        if (abiVersion < GuardedAbi)
        {
            throw new LegacyAdapterException(
                LegacyAdapterFailure.UnsupportedCapability);
        }

        return NativeReadPayload.ReadClassTree(Invoke(
            Operation.ReadClassTree,
            0,
            ReadOnlySpan<byte>.Empty,
            cancellationToken,
            out _,
            verifyLifetime,
            expectedGeneration));
    }
}
