/*
 * Turns OData paging state into an opaque protected token and back again. The state is serialized
 * to JSON and protected under a purpose chain made from the database, class id and session handle.
 * Tokens only unprotect under those same three values. Bad, tampered or foreign tokens come back
 * as null rather than throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.DataProtection;
using TorvoTia.LegacyApi.Contracts;
using System.Diagnostics.Metrics;
 
namespace TorvoTia.LegacyApi.Host;
 
internal sealed record ReportPreviewSaveResult(
    ReportArtifactSaveOutcome Outcome,
    ReportPreviewDiagnostic? Diagnostic = null);
 
internal sealed class ODataContinuation
{
    /// <summary>
    /// The ephemeral provider keeps its keys in memory, so tokens issued before a restart, or by
    /// another instance, fail to unprotect.
    /// </summary>
    private readonly IDataProtector protector = new EphemeralDataProtectionProvider()
        .CreateProtector("TorvoTia.LegacyApi.OData.Records.v1");
 
    internal const int MaxQueryLength = 7000;
 
    /// <summary>
    /// Null or default members are left out of the JSON, which keeps the protected token shorter.
    /// </summary>
    internal sealed record State(
        string Cursor,
        string SnapshotRevision,
        string Publication,
        int? Remaining,
        string[] Select,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        QueryOrder[]? OrderBy,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        long? TotalCount,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        long RowsRead,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        QueryCondition? Where = null);
 
    /// <summary>
    /// The class id is formatted with the invariant culture so the purpose string does not change
    /// between cultures.
    /// </summary>
    internal IDataProtector For(string database, int classId, string sessionHandle) =>
        protector.CreateProtector(
            database,
            classId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            sessionHandle);
 
    internal static string Protect(IDataProtector scope, State state) =>
        scope.Protect(JsonSerializer.Serialize(state));
 
    internal static State? Unprotect(IDataProtector scope, string token)
    {
        try
        {
            // JsonException also covers payloads whose JSON does not fit State.
            return JsonSerializer.Deserialize<State>(scope.Unprotect(token));
        }
        catch (Exception exception) when (
            exception is System.Security.Cryptography.CryptographicException or
                FormatException or
                JsonException)
        {
            return null;
        }
    }
}
