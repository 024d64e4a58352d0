/*
 * Reads a class schema and a page of its records from a native source in a way that detects
 * whether the schema moved during the read. Implementers supply GetState, ReadClass and ReadPage.
 * The default ReadPublishedPage chains them: a schema read, a continuation check, a field type
 * check, the page read, then a second schema read and a comparison. NativePublishedPage holds the
 * static checks. A SHA-256 fingerprint over the serialized schema and query options binds a
 * continuation to one schema view. A member-by-member comparison of two schema reads turns drift
 * into a reset or a stale-continuation failure.
 */
namespace TorvoTia.LegacyApi.Worker;

using System.Security.Cryptography;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Native scope guarantee for a schema read. This is not a durable business
/// transaction or a cross-session snapshot.
/// </summary>
public interface INativeReadSession
{
    /// <summary>Reads identity and descriptor under one native view.</summary>
    NativeReadSessionState GetState();

    /// <summary>Reads one complete class schema under one native view.</summary>
    ClassModel ReadClass(int classId, CancellationToken cancellationToken);

    /// <summary>
    /// The default body returns the parameterless GetState; the token, the callback and the
    /// expected generation take no part in its result.
    /// </summary>
    internal NativeReadSessionState GetState(
        CancellationToken cancellationToken,
        Action verifyLifetime,
        uint? expectedGeneration)
    {
        return GetState();
    }

    /// <summary>
    /// A page is returned only if the schema fingerprint matches expectedPublication (when that is
    /// not null) and the schema is unchanged after the read. The returned fingerprint is the value
    /// a later call can pass as expectedPublication.
    /// </summary>
    internal NativePublishedPage ReadPublishedPage(
        int classId,
        QueryRequest request,
        byte[] expectedPublication,
        CancellationToken cancellationToken,
        Action verifyLifetime,
        uint expectedGeneration,
        PublishedReadSupport readSupport,
        int? recordId = null)
    {
        // Only plain reads are handled here: a single-record read, a pinned model revision, a
        // reverse link or grouped counts raise CapabilityUnavailable before any native call is
        // made.
        if (recordId is not null || request.ModelRevision is not null ||
            request.ReverseLink is not null || request.GroupCountBy is not null)
        {
            throw new LegacyAdapterException(
                LegacyAdapterFailure.CapabilityUnavailable);
        }

        // The schema is read before the page so that the fingerprint and the type check describe
        // the same view the page is read under. The second schema read after the page then
        // confirms that view still holds.
        var before = ReadClass(classId, cancellationToken);
        // The callback is invoked after each native read in this sequence, three times in all, so
        // whatever it checks is checked between every step.
        verifyLifetime();
        // With no options besides the schema, VerifyContinuation hashes the serialized ClassModel
        // alone, so this fingerprint depends only on the schema just read.
        var digest = NativePublishedPage.VerifyContinuation(
            before,
            expectedPublication);
        // Field types are checked against the schema read before the page, so a class with, say, a
        // Date field is refused unless readSupport has TemporalFields.
        NativePublishedPage.VerifyFieldTypes(before, readSupport);
        var page = ReadPage(classId, request, cancellationToken);
        verifyLifetime();
        var after = ReadClass(classId, cancellationToken);
        verifyLifetime();
        // request.Cursor decides which failure a detected change raises; see VerifyUnchanged.
        NativePublishedPage.VerifyUnchanged(before, after, request);
        // The digest was computed from the first schema read. Because VerifyUnchanged passed, the
        // second read matches it on every compared member.
        return new NativePublishedPage(page, digest);
    }

    /// <summary>
    /// Like the GetState overload, this forwards to the two-argument ReadClass; the callback and
    /// the generation take no part in its result.
    /// </summary>
    internal ClassModel ReadClass(
        int classId,
        CancellationToken cancellationToken,
        Action verifyLifetime,
        uint expectedGeneration)
    {
        return ReadClass(classId, cancellationToken);
    }

    /// <summary>Reads one bounded page of class records under one native view.</summary>
    QueryPage ReadPage(
        int classId,
        QueryRequest request,
        CancellationToken cancellationToken);
}

/// <summary>One native connection and its complete creation-time descriptor.</summary>
public sealed record NativeReadSessionState(
    uint ConnectionGeneration,
    AdapterDescriptor Descriptor);

/// <summary>
/// Pairs a page with the SHA-256 fingerprint of the schema view it was read under; the static
/// members are the checks that ReadPublishedPage runs.
/// </summary>
internal sealed record NativePublishedPage(
    QueryPage Page,
    byte[] PublicationFingerprint)
{
    /// <summary>
    /// Date, Time and DateTime count as temporal; fields of these types need the TemporalFields
    /// flag.
    /// </summary>
    public static bool IsTemporal(LegacyFieldType type) =>
        type is LegacyFieldType.Date or LegacyFieldType.Time or
        LegacyFieldType.DateTime;

    public static void VerifyFieldTypes(
        ClassModel publication,
        PublishedReadSupport readSupport)
    {
        // && binds tighter than ||, so this reads as (temporal fields present without
        // TemporalFields) or (reference fields present without ReferenceValues). Example: if
        // readSupport is ReferenceValues alone and the class has one Time field, the first half
        // holds and this throws. With both flags set it never throws, whatever the fields.
        if (!readSupport.HasFlag(
            PublishedReadSupport.TemporalFields) &&
            publication.Fields.Any(field => IsTemporal(field.Type)) ||
            !readSupport.HasFlag(
                PublishedReadSupport.ReferenceValues) &&
            publication.Fields.Any(
                field => field.Type == LegacyFieldType.Reference))
        {
            throw new LegacyAdapterException(
                LegacyAdapterFailure.CapabilityUnavailable);
        }
    }

    /// <summary>
    /// Binds one continuation to one native publication view. A mismatch is a
    /// typed reset, never an implicit restart or continue.
    /// </summary>
    public static byte[] VerifyContinuation(
        ClassModel publication,
        byte[] expected,
        string? nativeDigest = null,
        IReadOnlyList<string>? fields = null,
        IReadOnlyList<QueryOrder>? orderBy = null,
        QueryCondition? where = null,
        bool includeRecordIds = false,
        bool distinct = false,
        bool includeTotalCount = false,
        object[]? resolvedRelativeCondition = null,
        ReverseLinkPublication? reverseLink = null,
        bool nativeProjection = false,
        IReadOnlyList<string>? groupCountBy = null,
        IReadOnlyList<QueryAggregate>? groupAggregates = null)
    {
        // The conditions are tested top to bottom, and the first that holds picks the shape of the
        // hashed object. Earlier options therefore win: groupCountBy with orderBy comes before
        // groupAggregates, which comes before groupCountBy alone, then nativeProjection, and so
        // on. Options not named in the chosen shape do not affect the hash. The nativeProjection
        // shape also carries a literal true member. With nothing set and nativeDigest null, the
        // bare ClassModel is serialized rather than a wrapper holding it.
        var actual = SHA256.HashData(
            groupCountBy is not null && orderBy is not null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        publication,
                        nativeDigest,
                        groupCountBy,
                        groupAggregates,
                        orderBy,
                        where,
                        resolvedRelativeCondition
                    },
                    NativeWorkerProtocol.Json)
            : groupAggregates is not null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        publication,
                        nativeDigest,
                        groupCountBy,
                        groupAggregates,
                        where,
                        resolvedRelativeCondition
                    },
                    NativeWorkerProtocol.Json)
            : groupCountBy is not null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        publication,
                        nativeDigest,
                        groupCountBy,
                        where,
                        resolvedRelativeCondition
                    },
                    NativeWorkerProtocol.Json)
            : nativeProjection
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        nativeProjection = true,
                        publication,
                        nativeDigest,
                        fields,
                        orderBy,
                        reverseLink,
                        where,
                        includeRecordIds,
                        includeTotalCount,
                        resolvedRelativeCondition
                    },
                    NativeWorkerProtocol.Json)
            : reverseLink is not null && where is null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        // A reverse link without a where clause hashes neither where nor
                        // resolvedRelativeCondition; the next branch, taken when where is set,
                        // adds both.
                        publication,
                        nativeDigest,
                        fields,
                        orderBy,
                        reverseLink,
                        includeRecordIds,
                        distinct,
                        includeTotalCount
                    },
                    NativeWorkerProtocol.Json)
            : reverseLink is not null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        publication,
                        nativeDigest,
                        fields,
                        orderBy,
                        reverseLink,
                        where,
                        includeRecordIds,
                        distinct,
                        includeTotalCount,
                        resolvedRelativeCondition
                    },
                    NativeWorkerProtocol.Json)
            : resolvedRelativeCondition is not null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        publication,
                        nativeDigest,
                        fields,
                        orderBy,
                        where,
                        includeRecordIds,
                        distinct,
                        includeTotalCount,
                        resolvedRelativeCondition
                    },
                    NativeWorkerProtocol.Json)
            : includeTotalCount
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        publication,
                        nativeDigest,
                        fields,
                        orderBy,
                        where,
                        includeRecordIds,
                        distinct,
                        includeTotalCount
                    },
                    NativeWorkerProtocol.Json)
            : distinct
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        publication,
                        nativeDigest,
                        fields,
                        orderBy,
                        where,
                        distinct
                    },
                    NativeWorkerProtocol.Json)
            : includeRecordIds
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        publication,
                        nativeDigest,
                        fields,
                        orderBy,
                        where,
                        includeRecordIds
                    },
                    NativeWorkerProtocol.Json)
            : where is not null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        // From here down the shapes shrink: a filter adds where, then orderBy,
                        // then fields, each on top of publication and nativeDigest.
                        publication,
                        nativeDigest,
                        fields,
                        orderBy,
                        where
                    },
                    NativeWorkerProtocol.Json)
            : orderBy is not null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        publication,
                        nativeDigest,
                        fields,
                        orderBy
                    },
                    NativeWorkerProtocol.Json)
            : fields is not null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    new { publication, nativeDigest, fields },
                    NativeWorkerProtocol.Json)
            : nativeDigest is null
                ? JsonSerializer.SerializeToUtf8Bytes(
                    publication, NativeWorkerProtocol.Json)
            : JsonSerializer.SerializeToUtf8Bytes(
                new { publication, nativeDigest }, NativeWorkerProtocol.Json));
        // A null expected skips the comparison, so a first read passes and just yields its
        // fingerprint. Otherwise all 32 bytes must match, and an expected array of any other
        // length fails.
        if (expected is not null && !actual.AsSpan().SequenceEqual(expected))
        {
            throw new LegacyAdapterException(
                LegacyAdapterFailure.StaleContinuation);
        }

        // The fingerprint is returned whether or not a comparison took place.
        return actual;
    }

    /// <summary>
    /// Verifies that the complete NativeObjects publication descriptor stayed
    /// stable across a native query while preserving cursor staleness as its
    /// own distinguishable failure.
    /// </summary>
    public static void VerifyUnchanged(
        ClassModel previous,
        ClassModel current,
        QueryRequest request,
        bool nativeMappingChanged = false)
    {
        // nativeMappingChanged forces the failure even when every compared member matches. Fields
        // are compared element by element in order, so a reordering of otherwise equal fields
        // counts as a change.
        if (nativeMappingChanged ||
            current.ModelRevision != previous.ModelRevision ||
            current.Name != previous.Name ||
            current.LocalizedLabel != previous.LocalizedLabel ||
            !current.Fields.SequenceEqual(previous.Fields) ||
            !SamePublicationList(previous.References, current.References) ||
            !SamePublicationList(previous.ReverseReferences, current.ReverseReferences) ||
            !SamePublicationList(previous.Extensions, current.Extensions) ||
            !SameUniqueConstraints(previous.UniqueConstraints, current.UniqueConstraints))
        {
            // A request without a cursor gets SchemaResetRequired; the same change on a request
            // with a cursor is reported as StaleContinuation.
            throw new LegacyAdapterException(
                request.Cursor is null
                    ? LegacyAdapterFailure.SchemaResetRequired
                    : LegacyAdapterFailure.StaleContinuation);
        }
    }

    /// <summary>
    /// Two nulls match, while one null against a list does not, so a null list and an empty list
    /// count as different. Two non-null lists are compared in order using the default equality of
    /// T.
    /// </summary>
    private static bool SamePublicationList<T>(
        IReadOnlyList<T>? previous,
        IReadOnlyList<T>? current) =>
        (previous, current) is (null, null) ||
        previous is not null && current is not null &&
        previous.SequenceEqual(current);

    /// <summary>
    /// Constraints match pairwise by position, on Name and the AttributeIds sequence only. The
    /// Count check is needed because Zip stops at the shorter list, so a list holding only a would
    /// otherwise match one holding a and b.
    /// </summary>
    private static bool SameUniqueConstraints(
        IReadOnlyList<ClassUniqueConstraint>? previous,
        IReadOnlyList<ClassUniqueConstraint>? current) =>
        (previous, current) is (null, null) ||
        previous is not null && current is not null &&
        previous.Count == current.Count &&
        previous.Zip(current).All(pair =>
            pair.First.Name == pair.Second.Name &&
            pair.First.AttributeIds.SequenceEqual(pair.Second.AttributeIds));

    /// <summary>
    /// Carries a reverse link together with its target class schema and a digest;
    /// VerifyContinuation serializes it as the reverseLink member of the hashed object.
    /// </summary>
    internal sealed record ReverseLinkPublication(
        QueryReverseLink Link,
        ClassModel Target,
        string Digest);
}
