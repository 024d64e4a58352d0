/*
 * Immutable records hold the file set of a preview release and the data for a rollback review
 * between candidate and previous commits.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using static System.Runtime.InteropServices.RuntimeInformation;

namespace TorvoTia.LegacyApi.Release;

/// <summary>
/// Holds the payload together with the provenance, receipt and test log paths.
/// </summary>
internal sealed record PreviewReleaseFiles(string Payload, string ProvenancePath, string ReceiptPath, string TestLogPath);

/// <summary>
/// Being a record, two reviews are equal only when every value matches, file counts and the
/// PreviousHistorical flag included.
/// </summary>
internal sealed record PreviewRollbackReview(string ReleaseVersion, string Architecture, string ManifestSha256,
    string CandidateCommit, int CandidateFiles, string PreviousCommit, int PreviousFiles, bool PreviousHistorical);
