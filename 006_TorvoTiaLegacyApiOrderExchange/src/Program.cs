/*
 * A command-line tool that reads five JSON inputs: two saved-filter publications, a mapping
 * revision, and source and destination reconciliation snapshots. It projects the single source
 * order through the mapping, reconciles the two snapshots, and writes both results to a new output
 * file. Each input goes through ReadJson and LocalPath, which turn parse, path and I/O failures
 * into a CommandFileError carrying a stage and a code. Fail prints a stage-tagged JSON diagnostic.
 * Run returns 0 on success, 1 on a reported failure and 2 for wrong usage.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.OrderExchange;

internal static class OrderExchangeCommand
{
    /// <summary>
    /// Strict input options reject duplicate or unknown properties and enforce required constructor
    /// parameters and nullable annotations. Any such violation surfaces as a JsonException, which
    /// ReadJson reports as INVALID_JSON.
    /// </summary>
    private static readonly JsonSerializerOptions InputJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters = { new SuppliedValueConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private static readonly JsonSerializerOptions OutputJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    internal static int Run(string[] args, TextWriter output, TextWriter errors)
    {
        // The list pattern matches only exactly seven arguments, so fewer or more print usage.
        if (args is not [var runId, var sourcePath, var destinationPath, var mappingPath, var sourceSnapshotPath, var destinationSnapshotPath, var resultPath])
        {
            errors.WriteLine("Usage: LegacyApi.OrderExchange <run-id> <source-publication.json> <destination-publication.json> <mapping-revision.json> <source-snapshot.json> <destination-snapshot.json> <new-result.json>");
            return 2;
        }

        try
        {
            var sourcePublication = ReadJson<SavedFilterPublication>(sourcePath, "sourcePublication");
            var destinationPublication = ReadJson<SavedFilterPublication>(destinationPath, "destinationPublication");
            var mapping = ReadJson<ExchangeMappingRevision>(mappingPath, "mapping");
            var sourceSnapshot = ReadJson<ExchangeReconciliationSnapshot>(sourceSnapshotPath, "sourceSnapshot");
            var destinationSnapshot = ReadJson<ExchangeReconciliationSnapshot>(destinationSnapshotPath, "destinationSnapshot");

            // IsDefault is tested first so that Length is only read on an initialized array. Zero
            // or several documents are rejected because projection handles one order.
            if (sourceSnapshot.Documents.IsDefault || sourceSnapshot.Documents.Length != 1)
            {
                return Fail(errors, "sourceSnapshot", new ExchangeProjectionDiagnostic(
                    "EXPECTED_SINGLE_ORDER", "/documents"));
            }

            // Projection receives only the inner mapping and the one document. A null Document
            // means failure, and Diagnostic is then expected to be set.
            var projectionResult = ExchangeFieldProjection.Project(
                sourcePublication, destinationPublication, mapping.Mapping, sourceSnapshot.Documents[0]);
            var projection = projectionResult.Document;
            if (projection is null)
                return Fail(errors, "projection", projectionResult.Diagnostic!);

            // Unlike projection, reconciliation takes the whole mapping revision and both full
            // snapshots.
            var comparison = ExchangeReconciliation.Compare(
                runId, sourcePublication, destinationPublication, mapping, sourceSnapshot, destinationSnapshot);
            var report = comparison.Report;
            if (report is null)
                return Fail(errors, "reconciliation", comparison.Diagnostic!);

            // The result file is written before the summary is printed. A write failure therefore
            // leaves stdout empty and exits 1 via the catch.
            WriteResult(resultPath, new { mappedOrder = projection, reconciliation = report });
            output.WriteLine(JsonSerializer.Serialize(new
            {
                report.RunId,
                report.MappingRevision,
                report.Summary,
            }, OutputJson));
            return 0;
        }
        catch (CommandFileError error)
        {
            // Only the stable code is emitted, never the exception's message or path.
            return Fail(errors, error.Stage, new { error.Code });
        }
    }

    private static int Fail<T>(TextWriter errors, string stage, T diagnostic)
    {
        errors.WriteLine(JsonSerializer.Serialize(new { stage, diagnostic }, OutputJson));
        return 1;
    }

    private static T ReadJson<T>(string path, string stage) where T : class
    {
        try
        {
            using var input = File.OpenRead(LocalPath(path, reading: true));
            // Deserialize yields null for a JSON null literal. Raising JsonException sends that
            // case down the same INVALID_JSON route.
            return JsonSerializer.Deserialize<T>(input, InputJson)
                ?? throw new JsonException("Expected a JSON object.");
        }
        catch (JsonException)
        {
            throw new CommandFileError(stage, "INVALID_JSON");
        }
        catch (Exception error) when (IsFileError(error))
        {
            // This also catches the ArgumentException thrown by LocalPath for rejected paths.
            throw new CommandFileError(stage, "INPUT_READ_FAILED");
        }
    }

    private static void WriteResult<T>(string path, T result)
    {
        try
        {
            var destination = LocalPath(path, reading: false);
            // The temporary file is placed in the destination's directory, so the final Move stays
            // within one directory.
            var temporary = Path.Combine(
                Path.GetDirectoryName(destination)!,
                $".order-exchange-{Guid.NewGuid():N}.tmp");
            var ownsTemporary = false;
            try
            {
                // CreateNew fails if the name already exists. Because ownsTemporary becomes true
                // only after creation, a pre-existing file is never deleted.
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    ownsTemporary = true;
                    JsonSerializer.Serialize(output, result, OutputJson);
                }
                // Move without overwrite throws if the destination exists, so an existing result
                // is never replaced. That case maps to OUTPUT_WRITE_FAILED.
                File.Move(temporary, destination);
                // Once moved, the temporary name no longer exists, so the finally block must not
                // delete it.
                ownsTemporary = false;
            }
            finally
            {
                if (ownsTemporary) File.Delete(temporary);
            }
        }
        catch (Exception error) when (IsFileError(error))
        {
            throw new CommandFileError("output", "OUTPUT_WRITE_FAILED");
        }
    }

    /// <summary>
    /// On Windows, only drive-letter roots such as C:\ are accepted. A colon after the root or a
    /// network drive is rejected. Each path component is then checked for reparse points. Writing
    /// skips the final component, which must not exist yet: for C:\data\out.json only C:\data is
    /// checked. A missing component makes GetAttributes throw an IOException.
    /// </summary>
    private static string LocalPath(string path, bool reading)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath)!;
        if (OperatingSystem.IsWindows()
            && (root.Length != 3 || root[1] != ':' || fullPath.AsSpan(root.Length).Contains(':')
                || new DriveInfo(root).DriveType == DriveType.Network))
        {
            throw new ArgumentException("Supply a local file path.");
        }

        var parts = fullPath[root.Length..].Split(
            Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        for (var index = 0; index < parts.Length - (reading ? 0 : 1); index++)
        {
            current = Path.Combine(current, parts[index]);
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new ArgumentException("Supply a file path without redirection.");
        }
        return fullPath;
    }

    /// <summary>
    /// ArgumentException is included so that LocalPath rejections and malformed path strings map to
    /// stage codes instead of escaping Run.
    /// </summary>
    private static bool IsFileError(Exception error) => error is IOException
        or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    /// <summary>Maps file stages to stable diagnostic codes; exact I/O details are kept off CLI output.</summary>
    private sealed class CommandFileError(string stage, string code) : Exception(code)
    {
        public string Stage { get; } = stage;
        public string Code { get; } = code;
    }

    /// <summary>
    /// Read accepts null (giving default), strings, booleans and numbers that fit Int64. Fractional
    /// or out-of-range numbers fail the guard and throw. Write delegates to LegacyValue's own
    /// converter.
    /// </summary>
    private sealed class SuppliedValueConverter : JsonConverter<LegacyValue>
    {
        public override LegacyValue Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType switch
            {
                JsonTokenType.Null => default,
                JsonTokenType.String => LegacyValue.FromText(reader.GetString()),
                JsonTokenType.Number when reader.TryGetInt64(out var integer)
                    => LegacyValue.FromInteger(integer),
                JsonTokenType.True or JsonTokenType.False => LegacyValue.FromBoolean(reader.GetBoolean()),
                _ => throw new JsonException("Expected a LegacyValue wire primitive."),
            };

        public override void Write(
            Utf8JsonWriter writer, LegacyValue value, JsonSerializerOptions options) =>
            new LegacyValue.Converter().Write(writer, value, options);
    }
}
