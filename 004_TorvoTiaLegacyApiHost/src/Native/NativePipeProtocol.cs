/*
 * Builds length-prefixed JSON request frames for a Worker and reads and checks its framed JSON
 * replies. A reply must echo the request id, database and protocol version, and it carries either
 * a failure code or a descriptor with a value. The version constants act as thresholds: a failure
 * code, descriptor status or class-model feature is accepted only when the negotiated version has
 * reached its number, and otherwise the reply is rejected. Revision, target fingerprint and
 * registration expiry are required when the caller expects them and must be absent when it does
 * not. One strict set of serializer options is used for both writing and reading.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host.Native;

internal static class NativePipeProtocol
{
    /// <summary>
    /// Base protocol number; every other constant below is compared with the negotiated version
    /// using &gt;= or &lt; to decide whether a feature may appear.
    /// </summary>
    public const int Version = 1;
    public const int PinnedRevisionVersion = 3;
    public const int PinnedDescribeVersion = 6;
    public const int RetirementVersion = 7;
    public const int CombinedReadVersion = 8;
    public const int RegistrationExpiryVersion = 10;
    public const int ReadExpiryVersion = 11;
    public const int ClassTreeVersion = 12;
    public const int ClassFieldOriginsVersion = 16;
    public const int ClassFieldCalculationVersion = 20;
    public const int QueryProjectionVersion = 22;
    public const int QueryOrderingVersion = 23;
    public const int QueryStartsWithVersion = 24;
    public const int QueryContainsVersion = 25;
    public const int QueryNullFilterVersion = 26;
    public const int QueryConditionTreeVersion = 27;
    public const int QueryEqualityVersion = 28;
    public const int QueryRangeVersion = 29;
    public const int QueryReferenceEqualityVersion = 30;
    public const int TemporalComparisonVersion = 32;
    public const int QueryRecordIdsVersion = 33;
    public const int ReadRecordVersion = 34;
    public const int ClassFieldReadOnlyVersion = 35;
    public const int QueryDistinctVersion = 36;
    public const int QueryTotalCountVersion = 37;
    public const int QueryRelativeDayVersion = 38;
    public const int ReferenceValuesVersion = 39;
    public const int ReverseLinkVersion = 40;
    public const int RelatedRecordVersion = 41;
    public const int FilteredReverseLinkVersion = 42;
    public const int NativeProjectionVersion = 43;
    public const int ClassModelExtensionsVersion = 44;
    public const int ClassFieldTextLengthVersion = 45;
    public const int QueryGroupCountVersion = 46;
    public const int QueryGroupAggregatesVersion = 47;
    public const int QueryGroupOrderingVersion = 48;
    public const int QueryModelRevisionVersion = 49;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes; a larger length prefix is rejected before any buffer is
    /// allocated.
    /// </summary>
    public const int MaxReplyBytes = 4 * 1024 * 1024;
    public const int MaxTokenLength = 4096;

    /// <summary>
    /// Null arguments are left out of the JSON because of WhenWritingNull, so optional fields are
    /// missing rather than null on the wire.
    /// </summary>
    public static byte[] WriteRequest(
        int version,
        string requestId,
        string traceId,
        string operation,
        string database,
        string? sessionHandle,
        int? classId,
        QueryRequest? query,
        uint? expectedDbRevision,
        string? expectedTargetFingerprint,
        string? expectedAdapterVersion,
        int? recordId = null,
        IReadOnlyList<int>? linkAttributeIds = null)
    {
        var request = new Request(
            version, requestId, traceId, operation, database, sessionHandle,
            classId, query, expectedDbRevision, expectedTargetFingerprint,
            expectedAdapterVersion, recordId, linkAttributeIds);
        // The frame the Worker reads: a 4-byte little-endian payload length, then the JSON.
        var json = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        // Example: 100 bytes of JSON give a 104-byte frame whose first four bytes are 64 00 00 00.
        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>
    /// Reads the Worker's framed reply (a 4-byte little-endian length of 1 to MaxReplyBytes, then
    /// the JSON) and checks it as ReadReply does.
    /// </summary>
    public static async ValueTask<Reply> ReadReplyAsync(
        Stream pipe, string requestId, string database, int version,
        uint? expectedRevision, string? expectedTargetFingerprint, bool isDescribe,
        CancellationToken cancellationToken)
    {
        // ReadExactlyAsync throws if the stream ends before the requested bytes arrive, so a
        // truncated prefix or payload never reaches the parser.
        var prefix = new byte[4];
        await pipe.ReadExactlyAsync(prefix, cancellationToken);
        var size = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        // Example: a prefix of 0, a negative value or 4,194,305 is rejected, and no payload buffer
        // is allocated.
        if (size <= 0 || size > MaxReplyBytes) throw NativeReadPayload.InvalidResponse();
        var payload = new byte[size];
        await pipe.ReadExactlyAsync(payload, cancellationToken);
        return ReadReply(payload, requestId, database, version, expectedRevision,
            expectedTargetFingerprint, isDescribe);
    }

    /// <summary>
    /// Rejects a class model that uses features the negotiated version does not cover. Example: at
    /// version 38 a Reference field fails because the threshold is 39, and at version 44 a Text
    /// field fails because text length starts at 45.
    /// </summary>
    public static void VerifyClassProjection(ClassModel model, int version)
    {
        if ((version < ClassModelExtensionsVersion && model.Extensions is not null) ||
            (version < ClassFieldTextLengthVersion &&
                model.Fields.Any(static field => field.Type == LegacyFieldType.Text)) ||
            (version < ClassFieldReadOnlyVersion &&
                model.Fields.Any(static field => field.ReadOnlyInSchema.HasValue)) ||
            (version < ReferenceValuesVersion &&
                model.Fields.Any(static field => field.Type == LegacyFieldType.Reference)))
        {
            throw NativeReadPayload.InvalidResponse();
        }
    }

    /// <summary>
    /// Checks run in a fixed order: envelope shape, request identity, version, failure, descriptor
    /// statuses, revision, fingerprint, and then expiry, so an earlier problem decides which
    /// exception is thrown.
    /// </summary>
    public static Reply ReadReply(
        byte[] bytes, string requestId, string database, int version,
        uint? expectedRevision, string? expectedTargetFingerprint, bool isDescribe)
    {
        // With the strict options, an unknown property, a duplicate property or a missing required
        // constructor parameter makes deserialization throw, and a JSON null literal is turned
        // into the invalid-response exception here.
        var response = JsonSerializer.Deserialize<ReplyEnvelope>(bytes, Json)
            ?? throw NativeReadPayload.InvalidResponse();
        // A reply with a different id or database belongs to another exchange and is treated as
        // malformed.
        if (response.RequestId != requestId || response.Database != database)
            throw NativeReadPayload.InvalidResponse();
        // A version mismatch is checked before the failure code, so it is reported as
        // AdapterIncompatible even when the reply also carries a failure.
        if (response.ProtocolVersion != version)
            throw new LegacyAdapterException(LegacyAdapterFailure.AdapterIncompatible);
        if (response.Failure is not null)
        {
            // A failure reply must carry no other payload. A JsonElement left at default has
            // ValueKind Undefined, which means the property was absent. An explicit JSON null has
            // kind Null and is therefore rejected too.
            if (response.Descriptor is not null || response.Value is not null ||
                response.DbRevision.ValueKind != JsonValueKind.Undefined ||
                response.TargetFingerprint.ValueKind != JsonValueKind.Undefined ||
                response.RegistrationExpiresAt.ValueKind != JsonValueKind.Undefined)
                throw NativeReadPayload.InvalidResponse();
            // Below version 7, SESSION_RETIRED is not in the switch below, so it falls to the
            // default arm and is treated as malformed.
            if (version >= RetirementVersion &&
                response.Failure == "SESSION_RETIRED")
            {
                throw new WorkerRegistrationRetiredException();
            }
            // Some codes are recognized only from their threshold upward. Example:
            // RECORD_NOT_FOUND at version 33 hits the default arm and becomes an invalid response
            // instead of RecordNotFound, and any code not listed does the same.
            var failure = response.Failure switch
            {
                "ACCESS_DENIED" => LegacyAdapterFailure.AccessDenied,
                "CLASS_NOT_FOUND" => LegacyAdapterFailure.ClassNotFound,
                "RECORD_NOT_FOUND" when version >= ReadRecordVersion =>
                    LegacyAdapterFailure.RecordNotFound,
                "INVALID_CURSOR" => LegacyAdapterFailure.InvalidCursor,
                "INVALID_QUERY_PROJECTION" when version >= QueryProjectionVersion =>
                    LegacyAdapterFailure.InvalidQueryProjection,
                "INVALID_QUERY_ORDERING" when version >= QueryOrderingVersion =>
                    LegacyAdapterFailure.InvalidQueryOrdering,
                "INVALID_QUERY_FILTER" when version >= QueryStartsWithVersion =>
                    LegacyAdapterFailure.InvalidQueryFilter,
                "MODEL_REVISION_MISMATCH" when version >= QueryModelRevisionVersion =>
                    LegacyAdapterFailure.ModelRevisionMismatch,
                "SNAPSHOT_EXPIRED" => LegacyAdapterFailure.SnapshotExpired,
                "IDENTITY_NOT_ESTABLISHED" => LegacyAdapterFailure.IdentityNotEstablished,
                "DATABASE_UNAVAILABLE" => LegacyAdapterFailure.DatabaseUnavailable,
                "ADAPTER_INCOMPATIBLE" => LegacyAdapterFailure.AdapterIncompatible,
                "DB_VERSION_UNSUPPORTED" => LegacyAdapterFailure.DbVersionUnsupported,
                "INVALID_ADAPTER_RESPONSE" => LegacyAdapterFailure.InvalidAdapterResponse,
                _ => throw NativeReadPayload.InvalidResponse()
            };
            throw new LegacyAdapterException(failure);
        }
        // The descriptor is parsed before the version checks below, because those checks test its
        // optional status fields.
        var descriptor = NativeReadPayload.ReadDescriptor(response.Descriptor);
        // Each optional status is allowed only once the version reaches its threshold. Example: at
        // version 26 a present QueryEqualityStatus (threshold 28) rejects the whole reply.
        if ((version < ClassTreeVersion && descriptor.ClassTreeStatus.HasValue) ||
            (version < QueryOrderingVersion && descriptor.QueryOrderingStatus.HasValue) ||
            (version < QueryStartsWithVersion &&
                descriptor.QueryStartsWithStatus.HasValue) ||
            (version < QueryContainsVersion &&
                descriptor.QueryContainsStatus.HasValue) ||
            (version < QueryNullFilterVersion &&
                descriptor.QueryNullFilterStatus.HasValue) ||
            (version < QueryConditionTreeVersion &&
                descriptor.QueryConditionTreeStatus.HasValue) ||
            (version < QueryEqualityVersion &&
                descriptor.QueryEqualityStatus.HasValue) ||
            (version < QueryRangeVersion &&
                descriptor.QueryRangeStatus.HasValue) ||
            (version < QueryReferenceEqualityVersion &&
                descriptor.QueryReferenceEqualityStatus.HasValue) ||
            (version < TemporalComparisonVersion &&
                descriptor.QueryTemporalComparisonStatus.HasValue) ||
            (version < QueryRecordIdsVersion &&
                descriptor.QueryRecordIdsStatus.HasValue) ||
            (version < ReadRecordVersion &&
                descriptor.ReadRecordStatus.HasValue) ||
            (version < QueryGroupCountVersion &&
                descriptor.QueryGroupCountStatus.HasValue) ||
            (version < QueryGroupAggregatesVersion &&
                descriptor.QueryGroupAggregatesStatus.HasValue) ||
            (version < QueryGroupOrderingVersion &&
                descriptor.QueryGroupOrderingStatus.HasValue) ||
            (version < QueryDistinctVersion &&
                descriptor.QueryDistinctStatus.HasValue) ||
            (version < QueryTotalCountVersion &&
                descriptor.QueryTotalCountStatus.HasValue) ||
            (version < NativeProjectionVersion &&
                descriptor.QueryNativeProjectionStatus.HasValue))
            throw NativeReadPayload.InvalidResponse();
        // When a revision is expected, the reply must carry a number that fits in uint32 and
        // agrees with the descriptor's DbVersion. A malformed value is an invalid response, while
        // a well-formed but different value is DbVersionUnsupported.
        if (expectedRevision is { } revision)
        {
            if (response.DbRevision.ValueKind != JsonValueKind.Number ||
                !response.DbRevision.TryGetUInt32(out var actual) ||
                !NativeReadPayload.MatchesDatabaseRevision(actual, descriptor.DbVersion))
                throw NativeReadPayload.InvalidResponse();
            if (actual != revision)
                throw new LegacyAdapterException(
                    LegacyAdapterFailure.DbVersionUnsupported);
        }
        else if (response.DbRevision.ValueKind != JsonValueKind.Undefined)
        {
            throw NativeReadPayload.InvalidResponse();
        }
        // The fingerprint is compared by ordinal, case-sensitive equality, and a mismatch is
        // reported as IdentityNotEstablished rather than as a malformed reply.
        if (expectedTargetFingerprint is not null)
        {
            var actualFingerprint = NativeReadPayload.ReadTargetFingerprint(
                response.TargetFingerprint) ?? throw NativeReadPayload.InvalidResponse();
            if (!string.Equals(
                    actualFingerprint, expectedTargetFingerprint,
                    StringComparison.Ordinal))
                throw new LegacyAdapterException(LegacyAdapterFailure.IdentityNotEstablished);
        }
        else if (response.TargetFingerprint.ValueKind != JsonValueKind.Undefined)
        {
            throw NativeReadPayload.InvalidResponse();
        }
        DateTimeOffset? registrationExpiresAt = null;
        // Expiry is required for every reply from version 11, and for describe replies already
        // from version 10. Example: at version 10 a non-describe reply must omit it, while a
        // describe reply must include it.
        if (version >= ReadExpiryVersion ||
            (isDescribe && version >= RegistrationExpiryVersion))
        {
            // The bounds check keeps FromUnixTimeSeconds from throwing on seconds outside the
            // range DateTimeOffset can represent, so an out-of-range value becomes an invalid
            // response instead.
            if (response.RegistrationExpiresAt.ValueKind is not JsonValueKind.Number ||
                !response.RegistrationExpiresAt.TryGetInt64(out var expiresAtSeconds) ||
                expiresAtSeconds < DateTimeOffset.MinValue.ToUnixTimeSeconds() ||
                expiresAtSeconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
                throw NativeReadPayload.InvalidResponse();
            registrationExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expiresAtSeconds);
        }
        else if (response.RegistrationExpiresAt.ValueKind != JsonValueKind.Undefined)
        {
            throw NativeReadPayload.InvalidResponse();
        }
        // ProtocolVersion and RequestId are copied from the envelope, and these already equal the
        // caller's values because of the checks above.
        return new Reply(descriptor, response.Value, registrationExpiresAt, response.ProtocolVersion, response.RequestId);
    }

    /// <summary>
    /// Shared by WriteRequest and ReadReply. Camel case maps the record properties to names such as
    /// requestId, and MaxDepth 16 limits how deeply nested the JSON may be in either direction.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };

    /// <summary>
    /// Serialized as the request body. The record's property order sets the order of the JSON
    /// properties, and null members are omitted.
    /// </summary>
    private sealed record Request(
        int ProtocolVersion,
        string RequestId,
        string TraceId,
        string Operation,
        string Database,
        string? SessionHandle,
        int? ClassId,
        QueryRequest? Query,
        uint? ExpectedDbRevision,
        string? ExpectedTargetFingerprint,
        string? ExpectedAdapterVersion,
        int? RecordId,
        IReadOnlyList<int>? LinkAttributeIds);

    /// <summary>
    /// Descriptor, Value and Failure default to null, so they are optional on the wire. The
    /// JsonElement members default to kind Undefined, which lets the checks tell a missing property
    /// apart from one sent as null.
    /// </summary>
    private sealed record ReplyEnvelope(
        int ProtocolVersion,
        string RequestId,
        string Database,
        JsonElement? Descriptor = null,
        JsonElement? Value = null,
        string? Failure = null,
        JsonElement DbRevision = default,
        JsonElement TargetFingerprint = default,
        JsonElement RegistrationExpiresAt = default);

    /// <summary>
    /// Result handed to callers once every check has passed. Value is passed through as raw JSON
    /// for the caller to interpret.
    /// </summary>
    public sealed record Reply(
        AdapterDescriptor Descriptor,
        JsonElement? Value,
        DateTimeOffset? RegistrationExpiresAt,
        int ProtocolVersion,
        string RequestId);

    /// <summary>
    /// Thrown only for SESSION_RETIRED from version 7 on, as a type separate from
    /// LegacyAdapterException.
    /// </summary>
    internal sealed class WorkerRegistrationRetiredException : Exception;
}
