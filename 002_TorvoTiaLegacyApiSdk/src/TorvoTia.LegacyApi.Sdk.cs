/*
 * Result records for the checkpoint file operations. A successful Open carries a catalog and its
 * digest, and a successful save carries the written digest. A failure carries only a diagnostic,
 * which may include the checkpoint diagnostic and the observed digest.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

public sealed record SavedFilterFileDiagnostic(
    SavedFilterFileIssue Issue,
    string Message,
    SavedFilterCheckpointDiagnostic? Checkpoint = null,
    string? ObservedDigest = null);

public sealed record SavedFilterFileOpen(
    SavedFilterCatalog? Catalog,
    string? Digest,
    SavedFilterFileDiagnostic? Diagnostic);

public sealed record SavedFilterFileSave(
    string? Digest,
    SavedFilterFileDiagnostic? Diagnostic);

public enum SavedFilterFileIssue
{
    AlreadyExists,
    NotFound,
    InvalidDigest,
    DigestMismatch,
    StaleCheckpoint,
    InvalidCheckpoint,
    WriterUnavailable,
    IoFailure,
}
