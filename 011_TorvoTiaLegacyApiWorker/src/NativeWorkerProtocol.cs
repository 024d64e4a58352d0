/*
 * Defines the JSON wire protocol between the worker and its callers. It covers the request and
 * reply records, strict serializer options, input checks and the mapping of adapter failures to
 * string codes. The version constants form an ordered ladder, and Reply.Success uses it to strip
 * descriptor statuses and class-model members that the request's protocol version predates, so
 * each caller gets a reply shaped for its own version. ParseRequest turns raw bytes into a Request
 * or null. ValidatePage checks an adapter's query page against the request that produced it and
 * throws on any mismatch.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Worker;

internal static class NativeWorkerProtocol
{
    /// <summary>
    /// Version is the lowest supported protocol version, and each later constant is the version at
    /// which a feature appears. SupportsVersion accepts 1 through QueryModelRevisionVersion (49),
    /// so adding a newer constant also means moving that upper bound.
    /// </summary>
    public const int Version = 1;
    public const int ExactRevisionVersion = 2;
    public const int PinnedRevisionVersion = 3;
    public const int PinnedTargetVersion = 4;
    public const int PinnedAdapterVersion = 5;
    public const int PinnedDescribeVersion = 6;
    public const int RetirementVersion = 7;
    public const int CombinedReadVersion = 8;
    public const int ObservedSessionVersion = 9;
    public const int RegistrationExpiryVersion = 10;
    public const int ReadExpiryVersion = 11;
    public const int ClassTreeVersion = 12;
    public const int ClassReferencesVersion = 13;
    public const int ClassReverseReferencesVersion = 14;
    public const int ClassAttributeIdsVersion = 15;
    public const int ClassFieldOriginsVersion = 16;
    public const int ClassLocalizedLabelsVersion = 17;
    public const int ClassUniqueConstraintsVersion = 18;
    public const int ClassFieldRequirednessVersion = 19;
    public const int ClassFieldCalculationVersion = 20;
    public const int ClassFieldDefaultsVersion = 21;
    public const int QueryProjectionVersion = 22;
    public const int QueryOrderingVersion = 23;
    public const int QueryStartsWithVersion = 24;
    public const int QueryContainsVersion = 25;
    public const int QueryNullFilterVersion = 26;
    public const int QueryConditionTreeVersion = 27;
    public const int QueryEqualityVersion = 28;
    public const int QueryRangeVersion = 29;
    public const int QueryReferenceEqualityVersion = 30;
    public const int TemporalFieldsVersion = 31;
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
    /// Payload limits in bytes: 65,536 for a request and 4,194,304 for a reply.
    /// </summary>
    public const int MaxRequestBytes = 64 * 1024; public const int MaxReplyBytes = 4 * 1024 * 1024;
    public const string InvalidAdapterResponseCode = "INVALID_ADAPTER_RESPONSE";
    /// <summary>
    /// Unknown members and duplicate properties make deserialization throw rather than being
    /// silently dropped or overwritten. Non-optional constructor parameters become required, and
    /// nesting deeper than 16 levels is rejected.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };
    /// <summary>
    /// Parameters without defaults are required under the shared options, so a request missing any
    /// of them fails to parse. The three Expected members are raw JsonElements that stay at default
    /// (Undefined kind) when absent, so they can carry any JSON type.
    /// </summary>
    public sealed record Request(
        int ProtocolVersion,
        string RequestId,
        string Database,
        string SessionHandle,
        string Operation,
        string? TraceId = null,
        int? ClassId = null,
        QueryRequest? Query = null,
        System.Text.Json.JsonElement ExpectedDbRevision = default,
        System.Text.Json.JsonElement ExpectedTargetFingerprint = default,
        System.Text.Json.JsonElement ExpectedAdapterVersion = default,
        int? RecordId = null,
        int[]? LinkAttributeIds = null);

    /// <summary>
    /// Each optional member is omitted from the written JSON when null, so a reply never shows keys
    /// its content does not use.
    /// </summary>
    public sealed record Reply(
        int ProtocolVersion,
        string RequestId,
        string Database,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AdapterDescriptor? Descriptor = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Value = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Failure = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] uint? DbRevision = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TargetFingerprint = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? RegistrationExpiresAt = null)
    {
        /// <summary>
        /// Echoes the request's version, id and database, and projects the descriptor and value
        /// down to that version; Failure stays null.
        /// </summary>
        public static Reply Success(Request request, AdapterDescriptor descriptor, object value, uint? revision, string? targetFingerprint, long? registrationExpiresAt = null)
        {
            return new Reply(request.ProtocolVersion, request.RequestId, request.Database,
                ProjectDescriptor(request.ProtocolVersion, descriptor), ProjectValue(request.ProtocolVersion, value), null, revision, targetFingerprint, registrationExpiresAt);
        }
        /// <summary>
        /// Each status is cleared only when the version is below the constant that introduced it.
        /// `with` makes a copy only when something changes, so the caller's descriptor is left as
        /// it was. Example: at version 23 QueryOrderingStatus survives (23 is not below 23) but
        /// QueryStartsWithStatus is cleared (23 &lt; 24).
        /// </summary>
        private static AdapterDescriptor ProjectDescriptor(int version, AdapterDescriptor descriptor)
        {
            if (version < ClassTreeVersion && descriptor.ClassTreeStatus is not null) descriptor = descriptor with { ClassTreeStatus = null };
            if (version < QueryOrderingVersion && descriptor.QueryOrderingStatus is not null) descriptor = descriptor with { QueryOrderingStatus = null };
            if (version < QueryStartsWithVersion && descriptor.QueryStartsWithStatus is not null) descriptor = descriptor with { QueryStartsWithStatus = null };
            if (version < QueryContainsVersion && descriptor.QueryContainsStatus is not null) descriptor = descriptor with { QueryContainsStatus = null };
            if (version < QueryNullFilterVersion && descriptor.QueryNullFilterStatus is not null) descriptor = descriptor with { QueryNullFilterStatus = null };
            if (version < QueryConditionTreeVersion && descriptor.QueryConditionTreeStatus is not null) descriptor = descriptor with { QueryConditionTreeStatus = null };
            if (version < QueryEqualityVersion && descriptor.QueryEqualityStatus is not null) descriptor = descriptor with { QueryEqualityStatus = null };
            if (version < QueryRangeVersion && descriptor.QueryRangeStatus is not null) descriptor = descriptor with { QueryRangeStatus = null };
            if (version < QueryReferenceEqualityVersion && descriptor.QueryReferenceEqualityStatus is not null) descriptor = descriptor with { QueryReferenceEqualityStatus = null };
            if (version < TemporalComparisonVersion && descriptor.QueryTemporalComparisonStatus is not null) descriptor = descriptor with { QueryTemporalComparisonStatus = null };
            if (version < QueryRecordIdsVersion && descriptor.QueryRecordIdsStatus is not null) descriptor = descriptor with { QueryRecordIdsStatus = null };
            if (version < ReadRecordVersion && descriptor.ReadRecordStatus is not null) descriptor = descriptor with { ReadRecordStatus = null };
            if (version < QueryGroupCountVersion && descriptor.QueryGroupCountStatus is not null) descriptor = descriptor with { QueryGroupCountStatus = null };
            if (version < QueryGroupAggregatesVersion && descriptor.QueryGroupAggregatesStatus is not null) descriptor = descriptor with { QueryGroupAggregatesStatus = null };
            if (version < QueryGroupOrderingVersion && descriptor.QueryGroupOrderingStatus is not null) descriptor = descriptor with { QueryGroupOrderingStatus = null };
            if (version < QueryDistinctVersion && descriptor.QueryDistinctStatus is not null) descriptor = descriptor with { QueryDistinctStatus = null };
            if (version < QueryTotalCountVersion && descriptor.QueryTotalCountStatus is not null) descriptor = descriptor with { QueryTotalCountStatus = null };
            if (version < NativeProjectionVersion && descriptor.QueryNativeProjectionStatus is not null) descriptor = descriptor with { QueryNativeProjectionStatus = null };
            return descriptor;
        }

        private static object? ProjectValue(int version, object? value)
        {
            // Only ClassModel values are projected, and from version 45 onward the model passes
            // through untouched.
            if (value is not ClassModel model || version >= ClassFieldTextLengthVersion) return value;
            if (version < ClassModelExtensionsVersion && model.Extensions is not null) model = model with { Extensions = null };
            // Example: at version 16, attribute ids (15) and origins (16) are kept, while labels,
            // requiredness, calculation, defaults and read-only flags are hidden.
            var hideReadOnly = version < ClassFieldReadOnlyVersion;
            var hideAttributeIds = version < ClassAttributeIdsVersion;
            var hideOrigins = version < ClassFieldOriginsVersion;
            var hideLabels = version < ClassLocalizedLabelsVersion;
            var hideRequiredness = version < ClassFieldRequirednessVersion;
            var hideCalculation = version < ClassFieldCalculationVersion;
            var hideDefaults = version < ClassFieldDefaultsVersion;
            // The field array is rebuilt only when at least one field holds a value this version
            // must hide. MaxTextLength alone forces a rebuild and is always cleared, because every
            // version reaching this point is below 45.
            var fields = model.Fields is not null && model.Fields.Any(field =>
                (hideAttributeIds && field.AttributeId is not null) ||
                (hideOrigins && field.DeclaringClassId is not null) ||
                (hideLabels && field.LocalizedLabel is not null) ||
                (hideRequiredness && field.RequiredInCard is not null) ||
                (hideCalculation && field.IsCalculatedAttribute is not null) ||
                (hideDefaults && field.DefaultValue is not null) ||
                (hideReadOnly && field.ReadOnlyInSchema is not null) ||
                field.MaxTextLength is not null)
                ? model.Fields.Select(field => field with
                {
                    AttributeId = hideAttributeIds ? null : field.AttributeId,
                    DeclaringClassId = hideOrigins ? null : field.DeclaringClassId,
                    LocalizedLabel = hideLabels ? null : field.LocalizedLabel,
                    RequiredInCard = hideRequiredness ? null : field.RequiredInCard,
                    IsCalculatedAttribute = hideCalculation ? null : field.IsCalculatedAttribute,
                    DefaultValue = hideDefaults ? null : field.DefaultValue,
                    ReadOnlyInSchema = hideReadOnly ? null : field.ReadOnlyInSchema,
                    MaxTextLength = null
                }).ToArray()
                : model.Fields;
            // References appear from version 13, reverse references from 14 and unique constraints
            // from 18; older versions get null.
            var references = version >= ClassReferencesVersion ? model.References : null;
            var reverseReferences = version >= ClassReverseReferencesVersion ? model.ReverseReferences : null;
            var label = hideLabels ? null : model.LocalizedLabel;
            var constraints = version >= ClassUniqueConstraintsVersion ? model.UniqueConstraints : null;
            // When nothing changed, the current model is returned without another copy. By this
            // point it may already be the copy with Extensions cleared, so that change is kept.
            if (ReferenceEquals(fields, model.Fields) && ReferenceEquals(references, model.References) && ReferenceEquals(reverseReferences, model.ReverseReferences) &&
                label == model.LocalizedLabel && ReferenceEquals(constraints, model.UniqueConstraints)) return model;
            return model with
            {
                Fields = fields,
                References = references,
                ReverseReferences = reverseReferences,
                LocalizedLabel = label,
                UniqueConstraints = constraints
            };
        }

        /// <summary>
        /// A request with an unsupported version still gets an error, written with base version 1
        /// and only the Failure code set.
        /// </summary>
        public static Reply Error(Request request, string code) =>
            new(SupportsVersion(request.ProtocolVersion) ? request.ProtocolVersion : Version, request.RequestId, request.Database, null, null, code, null, null, null);

        /// <summary>
        /// SESSION_RETIRED is sent only when the caller allows it and the request speaks version 7
        /// or later; every other case reports IDENTITY_NOT_ESTABLISHED.
        /// </summary>
        public static Reply SessionUnavailable(Request request, bool replyCanAdvanceFence = false) =>
            Error(request, replyCanAdvanceFence && request.ProtocolVersion >= RetirementVersion ? "SESSION_RETIRED" : "IDENTITY_NOT_ESTABLISHED");
    }

    public static Request? ParseRequest(byte[] bytes)
    {
        Request? request;
        // Only JsonException is turned into null, and the shared options raise it for unknown,
        // duplicate or missing members. A JSON literal null also yields a null request, which the
        // next check rejects.
        try { request = JsonSerializer.Deserialize<Request>(bytes, Json); }
        catch (JsonException) { return null; }
        // The property pattern also rejects a null request or a null RequestId. The id must be
        // exactly 32 lowercase hex characters, so uppercase hex fails.
        if (request is not { RequestId.Length: 32 } || request.RequestId.Any(character => !char.IsAsciiHexDigitLower(character)) || !IsDatabaseAlias(request.Database) ||
            !IsSessionHandle(request.SessionHandle)) return null; return request;
    }

    public static bool IsDatabaseAlias(string? value) => IsLocalName(value, 64);
    public static bool SupportsVersion(int version) => version is >= Version and <= QueryModelRevisionVersion;
    /// <summary>
    /// Needs 1 to maxLength ASCII characters, starting with a letter or digit and otherwise using
    /// only letters, digits, '-', '.' or '_'. Example: "db-1" passes, while "-db" and "" fail.
    /// </summary>
    public static bool IsLocalName(string? value, int maxLength) =>
        value is { Length: > 0 } && value.Length <= maxLength && char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    /// <summary>
    /// Page size must be 1 to 500, and a model revision, when present, must be a valid token.
    /// Cursor and snapshot revision must be both absent or both valid, so a cursor sent without its
    /// snapshot revision is refused.
    /// </summary>
    public static bool IsQueryValid(QueryRequest? query) => query is not null && query.PageSize is >= 1 and <= 500 &&
        (query.ModelRevision is null || OpaqueQueryToken.IsValid(query.ModelRevision)) && query.HasValidDistinctOptions() &&
        ((query.Cursor is null && query.SnapshotRevision is null) || (OpaqueQueryToken.IsValid(query.Cursor) && OpaqueQueryToken.IsValid(query.SnapshotRevision)));

    /// <summary>
    /// Rows must not exceed the requested page size. Record ids, total count, group counts and the
    /// group projection must match what the request asked for. A next cursor equal to the incoming
    /// cursor is rejected, so paging can never hand back the cursor it was read with.
    /// </summary>
    public static QueryPage ValidatePage(QueryRequest request, QueryPage? page)
    {
        if (page?.Rows is null || page.Rows.Count > request.PageSize ||
            !OpaqueQueryToken.IsValid(page.SnapshotRevision) || !page.HasExpectedRecordIds(request.IncludeRecordIds) || !page.HasExpectedTotalCount(request) || !page.HasExpectedGroupCounts(request) || !QueryProjection.Matches(request.GroupCountBy, page) ||
            (page.NextCursor is not null && (!OpaqueQueryToken.IsValid(page.NextCursor) || page.NextCursor == request.Cursor)))
            throw NativeReadPayload.InvalidResponse();
        // Runs after the shape checks, so a malformed page reports an invalid response before any
        // snapshot mismatch. It applies only when the request pinned a snapshot revision.
        if (request.SnapshotRevision is not null && request.SnapshotRevision != page.SnapshotRevision)
            throw new LegacyAdapterException(LegacyAdapterFailure.SnapshotExpired);
        return page;
    }

    /// <summary>
    /// A session handle is 1 to 4096 characters and not all whitespace; its content is otherwise
    /// opaque here.
    /// </summary>
    private static bool IsSessionHandle(string? value) => value is { Length: > 0 and <= 4096 } && !string.IsNullOrWhiteSpace(value);
    /// <summary>
    /// Failures with no entry map to null. InvalidResponse reuses the shared constant so its code
    /// matches INVALID_ADAPTER_RESPONSE wherever that constant is used.
    /// </summary>
    public static string? FailureCode(LegacyAdapterFailure failure) => failure switch
    {
        LegacyAdapterFailure.AccessDenied => "ACCESS_DENIED",
        LegacyAdapterFailure.ClassNotFound => "CLASS_NOT_FOUND",
        LegacyAdapterFailure.RecordNotFound => "RECORD_NOT_FOUND",
        LegacyAdapterFailure.InvalidCursor => "INVALID_CURSOR",
        LegacyAdapterFailure.InvalidQueryProjection => "INVALID_QUERY_PROJECTION",
        LegacyAdapterFailure.InvalidQueryOrdering => "INVALID_QUERY_ORDERING",
        LegacyAdapterFailure.InvalidQueryFilter => "INVALID_QUERY_FILTER",
        LegacyAdapterFailure.ModelRevisionMismatch => "MODEL_REVISION_MISMATCH",
        LegacyAdapterFailure.SnapshotExpired => "SNAPSHOT_EXPIRED",
        LegacyAdapterFailure.IdentityNotEstablished => "IDENTITY_NOT_ESTABLISHED",
        LegacyAdapterFailure.DatabaseUnavailable => "DATABASE_UNAVAILABLE",
        LegacyAdapterFailure.AdapterIncompatible => "ADAPTER_INCOMPATIBLE",
        LegacyAdapterFailure.DbVersionUnsupported => "DB_VERSION_UNSUPPORTED",
        LegacyAdapterFailure.InvalidResponse => InvalidAdapterResponseCode,
        _ => null
    };
}
