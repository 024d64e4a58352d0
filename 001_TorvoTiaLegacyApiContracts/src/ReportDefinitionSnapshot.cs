namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Source-faithful report definitions after metadata revision pinning.</summary>
public sealed record ReportDefinitionSnapshot(
    string ModelContext,
    string ModelRevision,
    System.Collections.Immutable.ImmutableArray<ReportFolder> Folders,
    System.Collections.Immutable.ImmutableArray<ReportDefinition> Reports);
