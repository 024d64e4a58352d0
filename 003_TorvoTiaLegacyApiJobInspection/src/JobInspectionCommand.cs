/*
 * Command-line entry point that takes two JSON file paths and a UTC observation instant, reads
 * journals and expected heads under strict input options, and passes them to
 * JobJournalInspection.Inspect. It prints the report as indented camelCase JSON and exits with 0.
 * Bad arguments exit with 2. File and data problems surface as InvalidDataException messages on
 * the error writer and exit with 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.JobInspection;

internal static class JobInspectionCommand
{
    /// <summary>
    /// Deserialization fails on a repeated property name, a missing required constructor parameter
    /// or a property with no matching member, and ReadJson reports each of these as a format error.
    /// </summary>
    private static readonly JsonSerializerOptions InputJson = new()
    {
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Enums are written as camelCase names, so JobInspectionStatus.InsufficientEvidence appears as
    /// "insufficientEvidence".
    /// </summary>
    private static readonly JsonSerializerOptions OutputJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
    };

    /// <summary>
    /// The suffix must be a literal Z or +00:00. The fraction takes up to seven optional digits, so
    /// a time ending :00Z and one ending :00.5Z both parse.
    /// </summary>
    private static readonly string[] UtcFormats =
    [
        "yyyy-MM-dd'T'HH:mm:ss'Z'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH:mm:ss'+00:00'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'+00:00'"
    ];

    private static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    internal static int Run(
        string[] args,
        TextWriter output,
        TextWriter errors)
    {
        // Exactly three arguments are required, and the offset check rejects any instant that did
        // not parse as UTC.
        if (args is not
            [
                var journalsPath,
                var expectedHeadsPath,
                var observedAt
            ]
            || !DateTimeOffset.TryParseExact(
                observedAt,
                UtcFormats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var observedAtUtc)
            || observedAtUtc.Offset != TimeSpan.Zero)
        {
            errors.WriteLine(
                "Usage: LegacyApi.JobInspection <journals.json> <expected-heads.json> <observed-at-utc>");
            errors.WriteLine(
                "Supply an explicit ISO 8601 UTC observation instant, for example 2026-12-01T10:00:00Z.");
            return 2;
        }

        // Only InvalidDataException is caught here, so any other exception type escapes Run.
        try
        {
            var journals = ReadJson<JobReceiptJournal[]>(journalsPath, "JOURNALS_FILE");
            var expectedHeads = ReadJson<JobJournalHead[]>(expectedHeadsPath, "EXPECTED_HEADS_FILE");
            var report = JobJournalInspection.Inspect(journals, expectedHeads, observedAtUtc);
            output.WriteLine(JsonSerializer.Serialize(report, OutputJson));
            return 0;
        }
        catch (InvalidDataException error)
        {
            errors.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Turns JSON errors and file access errors into InvalidDataException messages that start with
    /// the label. A file holding only the JSON literal null gets the array-required message.
    /// </summary>
    private static T ReadJson<T>(string path, string label)
        where T : class
    {
        T? value;
        try
        {
            using var stream = File.OpenRead(path);
            value = JsonSerializer.Deserialize<T>(stream, InputJson);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                $"{label}: Invalid JSON or record format at zero-based line {error.LineNumber}, byte {error.BytePositionInLine}.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new InvalidDataException($"{label}: Could not read the supplied file.");
        }

        if (value is null)
        {
            throw new InvalidDataException($"{label}: A JSON array is required.");
        }

        return value;
    }
}
