/*
 * Prepares a report run. A plan is built from a request, a resolved report revision, an adapter,
 * an output capability, bound parameters and an optional saved-filter publication. It also
 * fingerprints the filter of every dataset in the report definition. A preparation record pairs an
 * optional plan with an optional diagnostic that points at an issue and may name a subject and
 * capability status.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ReportRunBoundParameter(ReportParameter Declaration, JsonElement Value);

public sealed class ReportRunDatasetSelection
{
    internal ReportRunDatasetSelection(ReportDataset dataset)
    {
        Dataset = dataset;
        // The fingerprint is computed once at construction, so it reflects the filter as it
        // serialized at that moment.
        FilterFingerprint = ComputeFilterFingerprint(dataset.Filter);
    }

    public ReportDataset Dataset { get; }

    public string FilterFingerprint { get; }

    public static string ComputeFilterFingerprint(QueryCondition filter)
        => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(filter)));
}

public sealed class ReportRunPlan
{
    internal ReportRunPlan(
        ReportRunRequest request,
        ResolvedReportRevision report,
        AdapterDescriptor adapter,
        ReportRunOutputCapability output,
        ImmutableArray<ReportRunBoundParameter> parameters,
        SavedFilterPublication? publication)
    {
        // Guid.NewGuid gives each plan its own scope id, even for identical requests. Revision and
        // DataSnapshotRevision are read back through this scope.
        Scope = new ReportRunScope(
            Guid.NewGuid(),
            request.Revision,
            request.DataSnapshotRevision);
        Report = report;
        Adapter = adapter;
        Output = output;
        Locale = request.Locale;
        Parameters = parameters;
        SelectedRecord = request.SelectedRecord;
        Publication = publication;
        // Builds one selection per dataset, in the definition's order.
        DatasetSelections = report.Definition.Datasets
            .Select(dataset => new ReportRunDatasetSelection(dataset))
            .ToImmutableArray();
    }

    public ReportRunScope Scope { get; }

    public ReportRunRevision Revision => Scope.Revision;

    public ResolvedReportRevision Report { get; }

    public AdapterDescriptor Adapter { get; }

    public ReportRunOutputCapability Output { get; }

    public string Locale { get; }

    public string DataSnapshotRevision => Scope.DataSnapshotRevision;

    public ImmutableArray<ReportRunBoundParameter> Parameters { get; }

    public ReportRunSelectedRecord? SelectedRecord { get; }

    public ImmutableArray<ReportRunDatasetSelection> DatasetSelections { get; }

    internal SavedFilterPublication? Publication { get; }
}

public sealed record ReportRunDiagnostic(
    ReportRunIssue Issue,
    string Pointer,
    string? Subject = null,
    LegacyCapabilityStatus? CapabilityStatus = null);

public sealed record ReportRunPreparation(
    ReportRunPlan? Plan,
    ReportRunDiagnostic? Diagnostic);
