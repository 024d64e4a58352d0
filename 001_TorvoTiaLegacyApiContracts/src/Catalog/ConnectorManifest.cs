/*
 * Reads connector manifest JSON into a ConnectorManifest, appending any problems to a
 * caller-supplied diagnostics list tagged with the manifest's index. Deserialization is strict:
 * unknown or duplicate properties, missing required values and numeric enum values all fail. After
 * the schema version check, every field is validated and all problems are collected rather than
 * stopping at the first. A manifest comes back, with its lists copied into read-only arrays, only
 * when this call added no diagnostics; otherwise the result is null. ConnectorCompatibility wraps
 * a list of issues and counts as compatible only when that list is empty.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts.Catalog;

public sealed record ConnectorCompatibilityIssue(string Code, string? Declaration = null, LegacyCapabilityStatus? Status = null);

/// <summary>
/// The constructor is internal, so outside this assembly instances come only from code that builds
/// the issue list; IsCompatible is true exactly when Issues has no entries.
/// </summary>
public sealed class ConnectorCompatibility
{
    internal ConnectorCompatibility(IReadOnlyList<ConnectorCompatibilityIssue> issues) => Issues = issues;
    public IReadOnlyList<ConnectorCompatibilityIssue> Issues { get; }
    public bool IsCompatible => Issues.Count == 0;
}

internal static class ConnectorManifestReader
{
    /// <summary>
    /// Options shared by every Read call. The enum converters pass false for integer values, so an
    /// enum must appear as a name and not a number such as 0.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters =
        {
            new JsonStringEnumConverter<ConnectorKind>(null, false),
            new JsonStringEnumConverter<ConnectorOrigin>(null, false),
            new JsonStringEnumConverter<ConnectorSettingType>(null, false)
        }
    };

    /// <summary>
    /// Compares the diagnostic count before and after, so entries already in the shared list, for
    /// example from earlier manifests, don't cause this manifest to be rejected.
    /// </summary>
    internal static ConnectorManifest? Read(string? json, int index, List<ConnectorManifestDiagnostic> diagnostics)
    {
        var diagnosticCount = diagnostics.Count;
        ConnectorManifest? manifest;
        // A null input string, or the JSON literal null, leaves manifest null and is reported on
        // the next line. Malformed JSON and shape errors end the read at once.
        try { manifest = json == null ? null : JsonSerializer.Deserialize<ConnectorManifest>(json, Json); }
        catch (JsonException e)
        {
            // The JSON exception's line and byte positions count from zero, so one is added to
            // each for the message.
            Add("INVALID_MANIFEST_JSON", "$", $"Invalid JSON or v1 manifest shape at line {e.LineNumber + 1}, byte {e.BytePositionInLine + 1}.");
            return null;
        }
        if (manifest == null) { Add("INVALID_MANIFEST_JSON", "$", "A manifest must be a JSON object."); return null; }
        // Any version other than 1 returns immediately, skipping the field checks whose rules
        // apply only to version 1.
        if (manifest.SchemaVersion != 1) { Add("UNSUPPORTED_MANIFEST_VERSION", "schemaVersion", "Only manifest schema version 1 is supported."); return null; }
        if (!IsIdentifier(manifest.Id)) Invalid("id", "Expected an ASCII identifier.");
        if (!Version.TryParse(manifest.ReleaseVersion, out var version) || version.Build < 0 || version.Revision >= 0 || version.ToString() != manifest.ReleaseVersion) Invalid("releaseVersion", "Expected a canonical major.minor.patch release version.");
        // The list must be non-empty, every value must be a defined member of its enum, and no
        // value may repeat.
        if (manifest.SupportedDatabaseVersions.Count == 0 || manifest.SupportedDatabaseVersions.Any(version => !Enum.IsDefined(version)) || manifest.SupportedDatabaseVersions.Distinct().Count() != manifest.SupportedDatabaseVersions.Count) Invalid("supportedDatabaseVersions", "Expected distinct supported Legacy database versions from 9 through 12.");
        Names(manifest.BusinessCommands, "businessCommands", name => name);
        Names(manifest.Events, "events", name => name);
        Names(manifest.ExternalAddresses, "externalAddresses", item => item.Id, ValidateExternalAddress);
        Names(manifest.Settings, "settings", item => item.Id);
        // Copying into fresh arrays means later changes to the deserialized lists don't reach the
        // returned manifest.
        return diagnostics.Count == diagnosticCount
            ? manifest with
            {
                SupportedDatabaseVersions = Array.AsReadOnly(manifest.SupportedDatabaseVersions.ToArray()),
                BusinessCommands = Array.AsReadOnly(manifest.BusinessCommands.ToArray()),
                Events = Array.AsReadOnly(manifest.Events.ToArray()),
                ExternalAddresses = Array.AsReadOnly(manifest.ExternalAddresses.ToArray()),
                Settings = Array.AsReadOnly(manifest.Settings.ToArray())
            }
            : null;

        // Reports against the entry path plus ".address", for example
        // "externalAddresses[2].address".
        void ValidateExternalAddress(ConnectorExternalAddress item, string field)
        {
            if (!IsExternalAddress(item.Address)) Invalid(field + ".address", "Expected an absolute network URI without user information, query or fragment.");
        }

        // Checks one declaration collection: null entries are reported and skipped, ids are
        // compared ordinally, and an id is reported as a duplicate on its second and later
        // occurrences. Invalid ids never enter the seen set, so two bad ids aren't also called
        // duplicates. The extra validator runs even when the id is invalid or repeated, so one
        // entry can produce several diagnostics.
        void Names<T>(IReadOnlyList<T> items, string field, Func<T, string> getId, Action<T, string>? validate = null) where T : class
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var valueIndex = 0; valueIndex < items.Count; valueIndex++)
            {
                var item = items[valueIndex];
                var path = $"{field}[{valueIndex}]";
                if (item == null) { Invalid(path, "A declaration cannot be null."); continue; }
                var name = getId(item);
                if (!IsIdentifier(name)) Invalid(path, "Expected an ASCII identifier.");
                else if (!seen.Add(name)) Add("DUPLICATE_DECLARATION", path, "The identifier already occurs in this collection.");
                validate?.Invoke(item, path);
            }
        }

        void Invalid(string field, string message) => Add("INVALID_DECLARATION", field, message);
        void Add(string code, string field, string message) => diagnostics.Add(new(index, code, field, message));
    }

    /// <summary>
    /// Accepts 1 to 160 characters that start with an ASCII letter or digit, followed by letters,
    /// digits, '_', '.', ':' or '-'; "crm.sync-v2" passes, while "_x" and the empty string fail.
    /// </summary>
    static bool IsIdentifier(string? value) => value is { Length: > 0 and <= 160 } && char.IsAsciiLetterOrDigit(value[0]) && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '.' or ':' or '-');
    static bool IsExternalAddress(string value)
    {
        // Rejects relative, malformed or file URIs, an empty host, user information, and any '?'
        // or '#' anywhere in the raw text.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !uri.IsWellFormedOriginalString() || uri.IsFile || uri.Host.Length == 0 || uri.UserInfo.Length != 0 || value.Contains('?') || value.Contains('#')) return false;
        var prefix = uri.Scheme.Length + 3;
        if (!value.AsSpan(uri.Scheme.Length).StartsWith("://", StringComparison.Ordinal)) return false;
        var authority = value.AsSpan(prefix);
        var terminator = authority.IndexOf('/');
        if (terminator >= 0) authority = authority[..terminator];
        return !authority.Contains('@');
    }
}
