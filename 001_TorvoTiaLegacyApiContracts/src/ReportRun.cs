/*
 * Immutable contract records describe a report run: its scope, the engine and output-format
 * capabilities an adapter reports, and a request choosing engine, format, locale, snapshot and
 * parameters.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ReportRunScope(
    Guid RunId,
    ReportRunRevision Revision,
    string DataSnapshotRevision);

/// <summary>
/// Record equality compares Outputs by underlying array reference, not element by element.
/// </summary>
public sealed record ReportRunCapabilities(
    ReportRunRevision Revision,
    int AdapterContractVersion,
    string AdapterVersion,
    LegacyDatabaseVersion DatabaseVersion,
    ImmutableArray<ReportRunOutputCapability> Outputs);

public sealed record ReportRunOutputCapability(
    string Engine,
    string OutputFormat,
    LegacyCapabilityStatus Status);

/// <summary>
/// Value stays raw JSON, leaving typing to the reader.
/// </summary>
public sealed record ReportRunParameterValue(string Id, JsonElement Value);

public sealed record ReportRunSelectedRecord(
    string ModelContext,
    string ModelRevision,
    string DataSnapshotRevision,
    int ClassId,
    int RecordId);

/// <summary>
/// SelectedRecord defaults to null, so requests may omit it.
/// </summary>
public sealed record ReportRunRequest(
    ReportRunRevision Revision,
    string Engine,
    string OutputFormat,
    string Locale,
    string DataSnapshotRevision,
    ImmutableArray<ReportRunParameterValue> Parameters,
    ReportRunSelectedRecord? SelectedRecord = null);
