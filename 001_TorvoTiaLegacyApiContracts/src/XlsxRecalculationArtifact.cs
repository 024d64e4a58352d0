/*
 * Checks a request to recalculate a spreadsheet and then checks the results an engine produced for
 * it, returning either an artifact or one diagnostic issue. ValidateCalculationInput checks the
 * request and the input workbook before recalculation. Review repeats the request checks, checks
 * the engine's declared evidence, and compares SHA-256 digests of the input, output and optional
 * PDF bytes against both the request and the evidence. Only after every digest matches are the
 * workbooks passed to XlsxTemplateFill for formula comparison. The artifact then holds copies of
 * all byte arrays and digests recomputed here.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Copy of the reviewed input and recalculated evidence; the PDF is optional.</summary>
public sealed record XlsxRecalculationArtifact(string Profile, XlsxRecalculationEvidence Provenance, ImmutableArray<byte> OriginalWorkbook,
    ImmutableArray<byte> RecalculatedWorkbook, ImmutableArray<byte> Pdf, ImmutableArray<string> Sheets, int FormulaCount, ImmutableArray<XlsxReviewedFormula> CheckedFormulas);
/// <summary>Artifact or diagnostic for spreadsheet recalculation review.</summary>
public sealed record XlsxRecalculationResult(XlsxRecalculationArtifact? Artifact, XlsxRecalculationDiagnostic? Diagnostic);

/// <summary>Reviews the stock XLSX report recalculation profile.</summary>
public static class XlsxRecalculationReview
{
    /// <summary>Exact first recalculation profile.</summary>
    public const string ProfileV1 = "xlsx-recalculation-v1";
    /// <summary>Maximum XLSX/PDF artifact bytes.</summary>
    public const int MaxWorkbookBytes = 8 * 1024 * 1024, MaxPdfBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Upper bound on ExpectedFormulas entries; a longer list is rejected as InvalidRequest.
    /// </summary>
    private const int MaxExpectations = 16384;

    /// <summary>Classifies exactly one trusted template's calculation eligibility.</summary>
    public static XlsxRecalculationDiagnostic? ValidateCalculationInput(XlsxRecalculationRequest? request, ReadOnlyMemory<byte> trustedInput)
    {
        // The request must name the exact profile, valid engine labels, a well-formed input digest
        // and 1 to 16384 expected formulas.
        if (request == null || request.Profile != ProfileV1 || !Label(request.EngineName) || !Label(request.EngineVersion)
            || !Digest(request.TrustedInputSha256) || request.ExpectedFormulas.IsDefaultOrEmpty || request.ExpectedFormulas.Length > MaxExpectations)
            return new(XlsxRecalculationIssue.InvalidRequest);
        // The length is checked before ToArray so oversized input is never copied.
        if (trustedInput.Length > MaxWorkbookBytes) return new(XlsxRecalculationIssue.ArtifactLimitExceeded);
        var workbook = trustedInput.ToArray();
        // The digest of the actual bytes must match the one the request declares; any later
        // workbook check sees only matching bytes.
        if (!SameDigest(Hash(workbook), request.TrustedInputSha256)) return new(XlsxRecalculationIssue.InputIdentityMismatch);
        return XlsxTemplateFill.ValidateCalculationWorkbook(workbook, request.ExpectedFormulas);
    }

    /// <summary>Reviews engine-produced workbook and optional PDF digests as reusable artifact evidence.</summary>
    public static XlsxRecalculationResult Review(XlsxRecalculationRequest? request, XlsxRecalculationEvidence? evidence,
        ReadOnlyMemory<byte> trustedInput, ReadOnlyMemory<byte> output, ReadOnlyMemory<byte> pdf = default)
    {
        if (request == null || request.Profile != ProfileV1 || !Label(request.EngineName) || !Label(request.EngineVersion)
            || !Digest(request.TrustedInputSha256)
            || request.ExpectedFormulas.IsDefaultOrEmpty || request.ExpectedFormulas.Length > MaxExpectations)
            return Fail(XlsxRecalculationIssue.InvalidRequest);
        if (evidence == null || evidence.EngineName != request.EngineName || evidence.EngineVersion != request.EngineVersion
            || !Digest(evidence.InputSha256) || !Digest(evidence.OutputSha256)
            || (evidence.PdfSha256 == null) != (evidence.PdfSourceWorkbookSha256 == null)
            || evidence.PdfSha256 != null && (!Digest(evidence.PdfSha256) || !Digest(evidence.PdfSourceWorkbookSha256)))
            return Fail(XlsxRecalculationIssue.InvalidEvidence);
        // A default pdf argument has length 0 and counts as no PDF.
        if (trustedInput.Length > MaxWorkbookBytes || output.Length > MaxWorkbookBytes || pdf.Length > MaxPdfBytes)
            return Fail(XlsxRecalculationIssue.ArtifactLimitExceeded);
        var input = trustedInput.ToArray();
        var workbook = output.ToArray();
        var artifactPdf = pdf.ToArray();
        var inputHash = Hash(input);
        var outputHash = Hash(workbook);
        // The input digest must agree with both the request and the engine's evidence.
        if (!SameDigest(inputHash, request.TrustedInputSha256) || !SameDigest(inputHash, evidence.InputSha256))
            return Fail(XlsxRecalculationIssue.InputIdentityMismatch);
        if (!SameDigest(outputHash, evidence.OutputSha256)) return Fail(XlsxRecalculationIssue.OutputIdentityMismatch);
        if (request.RequirePdf && artifactPdf.Length == 0) return Fail(XlsxRecalculationIssue.PdfRequired);
        string? pdfHash = null;
        if (artifactPdf.Length != 0)
        {
            pdfHash = Hash(artifactPdf);
            // The PDF must match its declared digest, and the evidence must say it was rendered
            // from this exact output workbook.
            if (!SameDigest(pdfHash, evidence.PdfSha256) || !SameDigest(outputHash, evidence.PdfSourceWorkbookSha256))
                return Fail(XlsxRecalculationIssue.PdfIdentityMismatch);
            if (!IsPdfEnvelope(artifactPdf)) return Fail(XlsxRecalculationIssue.InvalidPdf);
        }
        else if (evidence.PdfSha256 != null) return Fail(XlsxRecalculationIssue.PdfIdentityMismatch);
        var comparison = XlsxTemplateFill.ReviewRecalculationWorkbooks(input, workbook, request.ExpectedFormulas);
        // A diagnostic from the workbook comparison is returned unchanged.
        if (comparison.Diagnostic != null) return new(null, comparison.Diagnostic);
        // The stored evidence uses the uppercase digests computed here rather than the declared
        // strings, and records the source workbook digest only when a PDF is present.
        return new(new(ProfileV1, new(evidence.EngineName, evidence.EngineVersion, inputHash, outputHash, pdfHash,
            pdfHash == null ? null : outputHash), ImmutableArray.CreateRange(input), ImmutableArray.CreateRange(workbook), ImmutableArray.CreateRange(artifactPdf),
            comparison.Sheets, comparison.FormulaCount, comparison.Checked), null);
    }
    /// <summary>
    /// Accepts 1 to 256 characters that are not all whitespace and contain no control characters.
    /// </summary>
    private static bool Label(string? value) => value is { Length: > 0 and <= 256 } && !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl);
    /// <summary>
    /// 64 hex digits of either case, which is the length of a SHA-256 digest.
    /// </summary>
    private static bool Digest(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    /// <summary>
    /// ToHexString gives uppercase, so a lowercase declared digest still matches; a null declared
    /// digest never matches.
    /// </summary>
    private static bool SameDigest(string actual, string? declared) => string.Equals(actual, declared, StringComparison.OrdinalIgnoreCase);
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static bool IsPdfEnvelope(ReadOnlySpan<byte> bytes)
    {
        // For "%PDF-1.7\n…", index 7 is the single minor-version digit and index 8 must be a line
        // break; at least 16 bytes are required.
        if (bytes.Length < 16 || !(bytes.StartsWith("%PDF-1."u8) || bytes.StartsWith("%PDF-2."u8)) || bytes[7] is < (byte)'0' or > (byte)'9' || bytes[8] is not ((byte)'\n' or (byte)'\r')) return false;
        while (bytes.Length > 0 && bytes[^1] is (byte)'\n' or (byte)'\r' or (byte)'\t' or (byte)'\f' or (byte)' ') bytes = bytes[..^1];
        return bytes.EndsWith("%%EOF"u8);
    }
    private static XlsxRecalculationResult Fail(XlsxRecalculationIssue issue) => new(null, new(issue));
}
