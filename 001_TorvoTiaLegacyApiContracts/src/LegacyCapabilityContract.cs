using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Each value equals its version number, so (int)V11 is 11.
/// </summary>
public enum LegacyDatabaseVersion
{
    V9 = 9,
    V10 = 10,
    V11 = 11,
    V12 = 12
}

/// <summary>
/// Unavailable is 0, the default status; JSON uses the attribute names.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LegacyCapabilityStatus>))]
public enum LegacyCapabilityStatus
{
    [JsonStringEnumMemberName("unavailable")] Unavailable = 0,
    [JsonStringEnumMemberName("native")] Native = 1,
    [JsonStringEnumMemberName("adapter")] Adapter = 2,
    [JsonStringEnumMemberName("migration-required")] MigrationRequired = 3
}
