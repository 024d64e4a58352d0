using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Sdk;

/// <summary>
/// Directory is set only when the closed view refused the snapshot (DirectoryRejected).
/// </summary>
public sealed record AdminDirectoryFileDiagnostic(
    AdminDirectoryFileIssue Issue,
    AdminDirectoryIssue? Directory = null);

/// <summary>
/// On success View and Digest are both set and Diagnostic is null; on failure only Diagnostic is set.
/// </summary>
public sealed record AdminDirectoryFileOpen(
    AdminDirectoryView? View,
    string? Digest,
    AdminDirectoryFileDiagnostic? Diagnostic);

/// <summary>
/// Digest is the SHA-256 of Bytes; pass it as the expected digest to Open.
/// </summary>
public sealed record AdminDirectoryFileEncode(
    byte[]? Bytes,
    string? Digest,
    AdminDirectoryFileDiagnostic? Diagnostic);
