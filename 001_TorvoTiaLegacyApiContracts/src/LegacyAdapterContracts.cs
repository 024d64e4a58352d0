using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// AccessDenied is 0, the default failure value.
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
    ModelRevisionMismatch
}

/// <summary>
/// JSON uses the lower-case names below, not the C# member names; renaming a member keeps the wire
/// form.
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
