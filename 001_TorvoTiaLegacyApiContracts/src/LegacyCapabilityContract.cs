/*
 * Declares the supported legacy database versions and the capability status values; the status
 * values are serialized to JSON under the kebab-case names set on each member.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Each value equals its version number, so (int)LegacyDatabaseVersion.V11 is 11; zero is unnamed.
/// </summary>
public enum LegacyDatabaseVersion
{
    V9 = 9,
    V10 = 10,
    V11 = 11,
    V12 = 12
}

[JsonConverter(typeof(JsonStringEnumConverter<LegacyCapabilityStatus>))]
public enum LegacyCapabilityStatus
{
    /// <summary>
    /// The values are explicit and not contiguous, so each number stays fixed whatever the order,
    /// and Unavailable, being 0, is the default.
    /// </summary>
    [JsonStringEnumMemberName("unavailable")] Unavailable = 0,
    [JsonStringEnumMemberName("native")] Native = 1,
    [JsonStringEnumMemberName("adapter")] Adapter = 2,
    [JsonStringEnumMemberName("migration-required")] MigrationRequired = 3,
    [JsonStringEnumMemberName("advisory")] Advisory = 5,
    [JsonStringEnumMemberName("confirmed")] Confirmed = 9,
    [JsonStringEnumMemberName("data-dependent")] DataDependent = 10,
    [JsonStringEnumMemberName("database-unavailable")] DatabaseUnavailable = 11,
    [JsonStringEnumMemberName("declared")] Declared = 12,
    [JsonStringEnumMemberName("emulated")] Emulated = 14,
    [JsonStringEnumMemberName("exact")] Exact = 16,
    [JsonStringEnumMemberName("experimental")] Experimental = 17,
    [JsonStringEnumMemberName("implemented-unconfigured")] ImplementedUnconfigured = 18,
    [JsonStringEnumMemberName("metadata-only")] MetadataOnly = 19,
    [JsonStringEnumMemberName("portable")] Portable = 23,
    [JsonStringEnumMemberName("read-write")] ReadWrite = 24,
    [JsonStringEnumMemberName("ready")] Ready = 25,
    [JsonStringEnumMemberName("stable")] Stable = 26,
    [JsonStringEnumMemberName("supported")] Supported = 27,
    [JsonStringEnumMemberName("unknown")] Unknown = 28,
    [JsonStringEnumMemberName("verified")] Verified = 30,
    [JsonStringEnumMemberName("write-only")] WriteOnly = 31,
    // A native status is available as the database serves it; an adapter status is evaluated by the
    // adapter. The descriptor carries them as "native" and "adapter".
    [JsonStringEnumMemberName("native")] Available = Native,
    /// <summary>
    /// A member added after this alias without an explicit number would take Adapter + 1 = 3 and
    /// collide with MigrationRequired.
    /// </summary>
    [JsonStringEnumMemberName("adapter")] EvaluatedQueryOnly = Adapter
}
