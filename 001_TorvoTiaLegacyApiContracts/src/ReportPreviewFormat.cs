using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Immutable rendered-preview format semantics.</summary>
public sealed record ReportPreviewFormat(string Engine, string OutputFormat);

/// <summary>Immutable page bytes and identity retained from a formal preview capability.</summary>
public sealed record ReportPreviewRenderedPage(ReportRunScope Scope, ReportPreviewFormat Format, int Number, string Id, ReadOnlyMemory<byte> Content);

/// <summary>Non-secret dataset evidence for a retained preview.</summary>
public sealed record ReportPreviewDatasetEvidence(ReportRunScope Scope, string DatasetId, int ClassId, string AppliedFilterFingerprint);

/// <summary>Immutable formal-preview evidence.</summary>
public sealed record ReportPreviewEvidence(ReportRunScope Scope, ReportPreviewFormat Format, int PageCount, DateTimeOffset RetainUntilUtc, ImmutableArray<ReportPreviewRenderedPage> Pages)
{
    /// <summary>
    /// Defaults to Empty rather than a default ImmutableArray, which throws when enumerated.
    /// Evidence built without datasets therefore still reads as an empty list.
    /// </summary>
    public ImmutableArray<ReportPreviewDatasetEvidence> Datasets { get; init; } = ImmutableArray<ReportPreviewDatasetEvidence>.Empty;
}
