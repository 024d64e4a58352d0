/*
 * Declares the legacy adapter failure codes and the legacy field types. LegacyAdapterFailure lists
 * each failure once with an implicit number, then adds aliases that reuse existing values.
 * LegacyFieldType is serialized under the per-member JSON names.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Implicit numbering makes AccessDenied 0 and InvalidAdapterResponse 9. A member appended after
/// the aliases would continue from the last one as InvalidAdapterResponse + 1 = 10, which equals
/// InvalidQueryProjection, so a new code needs a place before the alias block or an explicit value.
/// </summary>
public enum LegacyAdapterFailure
{
    AccessDenied,
    ClassNotFound,
    InvalidCursor,
    SnapshotExpired,
    TemporarilyUnavailable,
    IncompatibleDatabaseVersion,
    SessionNotEstablished,
    AdapterUnavailable,
    IncompatibleAdapter,
    InvalidAdapterResponse,
    InvalidQueryProjection,
    InvalidQueryOrdering,
    InvalidQueryFilter,
    RecordNotFound,
    ModelRevisionMismatch,
    AdapterIntegrityInvalid,
    AdapterWithdrawn,
    BoundedRequestRejected,
    CapabilityUnavailable,
    Conflict,
    ContractBlocked,
    ContractMismatch,
    CursorUnsupported,
    DatabaseRevisionMismatch,
    DatabaseUnavailable,
    DatabaseVersionMismatch,
    DatabaseVersionUnsupported,
    IdentityNotEstablished,
    IncompatibleTransport,
    IncompatibleVersion,
    InvalidRequest,
    InvalidSource,
    NativeFailure,
    NativeSchemaUnrecognized,
    NotConfigured,
    NotFound,
    ObservedDatabaseMismatch,
    ObservedMetadataConflict,
    ParameterConflict,
    ProviderFailed,
    PublicationLimitExceeded,
    RemoteUnavailable,
    // Rejections that ReadMetrics.ExchangeFailure labels (Host).
    UnsupportedParameter,
    TooManyGetItems,
    RemoteThrottled,
    RowLimitExceeded,
    RequestedCountTooLarge,
    IncompatibleTargetSchema,
    SchemaChanged,
    SchemaResetRequired,
    SessionExpired,
    SessionUnavailable,
    StaleContinuation,
    StaleCursor,
    TransportUnavailable,
    Unavailable,
    UnknownObservedState,
    Unsupported,
    UnsupportedCapability,
    UnsupportedRequest,
    WorkerBusy,
    // The same failures under the names other parts use for them.
    AdapterIncompatible = IncompatibleAdapter,
    CursorInvalid = InvalidCursor,
    DbVersionUnsupported = DatabaseVersionUnsupported,
    /// <summary>
    /// InvalidFilter and InvalidQuery both equal InvalidQueryFilter, so a switch can hold only one
    /// case for that value, and ToString on it may return any of the three names.
    /// </summary>
    InvalidFilter = InvalidQueryFilter,
    InvalidQuery = InvalidQueryFilter,
    InvalidOrdering = InvalidQueryOrdering,
    InvalidProjection = InvalidQueryProjection,
    InvalidResponse = InvalidAdapterResponse
}

/// <summary>
/// Each member is written as the JSON name given on it, so DateTime becomes "dateTime" and Text
/// becomes "text".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LegacyFieldType>))]
public enum LegacyFieldType
{
    [JsonStringEnumMemberName("text")] Text,
    [JsonStringEnumMemberName("integer")] Integer,
    [JsonStringEnumMemberName("decimal")] Decimal,
    [JsonStringEnumMemberName("boolean")] Boolean,
    [JsonStringEnumMemberName("date")] Date,
    [JsonStringEnumMemberName("time")] Time,
    [JsonStringEnumMemberName("dateTime")] DateTime,
    [JsonStringEnumMemberName("reference")] Reference
}
