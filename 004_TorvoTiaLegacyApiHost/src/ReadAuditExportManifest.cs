/*
 * Defines the manifest and its scope, which `ReadAuditExportFormat` signs, serializes into the
 * checkpoint line, and checks field by field during verification.
 */
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using TorvoTia.LegacyApi.Contracts;

namespace TorvoTia.LegacyApi.Host;

internal sealed record ReadAuditExportScope(
    string Kind,
    int SegmentCount,
    string SelectionSha256);

internal sealed record ReadAuditExportManifest(
    string Format,
    int FormatVersion,
    Guid ExportId,
    DateTimeOffset ExportUtc,
    ReadAuditExportScope Scope,
    long RecordCount,
    string ChainHead);
