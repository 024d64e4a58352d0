/*
 * Checks an installed release payload against its receipt. Every payload file is hashed into a
 * sorted manifest, and the manifest itself is hashed. That digest is combined with the provenance
 * fields and this machine's OS architecture into a review. The review is compared with the one
 * deserialized from the receipt, and the review is printed only when the two match. Each read or
 * parse failure is mapped to one error code before any comparison happens.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static System.Runtime.InteropServices.RuntimeInformation;

namespace TorvoTia.LegacyApi.Release;

internal static partial class PreviewReleaseCommand
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase, and the
    /// same options serve both parsing and printing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private sealed record Provenance(string ReleaseVersion, string CandidateCommit, string PreviousCommit, int PreviousFiles, bool PreviousHistorical);

    /// <summary>
    /// Exit 2 is usage, 1 a coded failure on stderr, 0 the review and InstalledStatus on stdout.
    /// The payload's manifest is one "sha256 relative/path" line per file, ordinal order; the
    /// review built from it and the provenance must equal the one the receipt recorded.
    /// </summary>
    internal static int Run(string[] args, TextWriter output, TextWriter errors)
    {
        // The list pattern accepts exactly four arguments; three or five also print usage.
        if (args is not [var payload, var provenancePath, var receiptPath, var testLogPath])
        {
            errors.WriteLine("Usage: LegacyApi.Release <payload-directory> <provenance.json> <receipt.json> <test-log>");
            return 2;
        }
        var files = new PreviewReleaseFiles(payload, provenancePath, receiptPath, testLogPath);
        PreviewRollbackReview review, recorded;
        try
        {
            // Only the test log's existence is checked here, and it is checked before the payload
            // is walked.
            if (!File.Exists(files.TestLogPath)) return Fail(errors, "TEST_LOG_MISSING");
            // Relative paths with '/' separators and ordinal ordering make the manifest, and
            // therefore its digest, the same on Windows and Unix for the same files. For example,
            // sub\b.txt and a.txt become a.txt then sub/b.txt.
            var paths = Directory.GetFiles(files.Payload, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(files.Payload, path).Replace('\\', '/'))
                .Order(StringComparer.Ordinal).ToArray();
            var manifest = new StringBuilder();
            foreach (var path in paths)
                manifest.Append(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(files.Payload, path))))).Append(' ').Append(path).Append('\n');
            // A file holding the JSON literal null deserializes to null; throwing JsonException
            // here reports it as INVALID_JSON rather than as a null dereference later.
            var provenance = JsonSerializer.Deserialize<Provenance>(File.ReadAllText(files.ProvenancePath), Json) ?? throw new JsonException();
            recorded = JsonSerializer.Deserialize<PreviewRollbackReview>(File.ReadAllText(files.ReceiptPath), Json) ?? throw new JsonException();
            // The lower-cased OS architecture (for example x64 or arm64) is part of the review, so
            // a receipt recorded on a different architecture gives RECEIPT_MISMATCH.
            review = new(provenance.ReleaseVersion, OSArchitecture.ToString().ToLowerInvariant(),
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(manifest.ToString()))),
                provenance.CandidateCommit, paths.Length, provenance.PreviousCommit, provenance.PreviousFiles, provenance.PreviousHistorical);
        }
        catch (JsonException) { return Fail(errors, "INVALID_JSON"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        { return Fail(errors, "INPUT_READ_FAILED"); }
        // Both review and recorded are definitely assigned here because every catch block returns.
        if (review != recorded) return Fail(errors, "RECEIPT_MISMATCH");
        output.WriteLine(JsonSerializer.Serialize(new { review, status = InstalledStatus }, Json));
        return 0;
    }

    /// <summary>
    /// The code is written as a one-property JSON object, for example {"code": "INVALID_JSON"}, and
    /// exit code 1 is returned for every coded failure.
    /// </summary>
    private static int Fail(TextWriter errors, string code)
    {
        errors.WriteLine(JsonSerializer.Serialize(new { code }, Json));
        return 1;
    }
}
