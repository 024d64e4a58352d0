/*
 * Immutable records carry the results of resolving, loading and publishing report definitions. A
 * resolved revision bundles a definition with its bindings and its optional relations, grouping
 * fields and calculated fields. Layouts nest child layouts through placements, and load and
 * publish results pair a catalog with a diagnostic.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ResolvedReportRevision(
    ReportDefinition Definition,
    ImmutableArray<ResolvedReportBinding> Bindings)
{
    /// <summary>
    /// These optional collections default to Empty rather than a default ImmutableArray, so callers
    /// can enumerate them without checking IsDefault.
    /// </summary>
    public ImmutableArray<ResolvedReportDatasetRelation> Relations { get; init; } =
        ImmutableArray<ResolvedReportDatasetRelation>.Empty;

    public ImmutableArray<ResolvedReportGroupingField> GroupingFields { get; init; } =
        ImmutableArray<ResolvedReportGroupingField>.Empty;

    public ImmutableArray<ResolvedReportCalculatedField> CalculatedFields { get; init; } =
        ImmutableArray<ResolvedReportCalculatedField>.Empty;
}

public sealed record ResolvedReportLayout(
    ReportRunRevision Revision,
    ResolvedReportRevision Report,
    ImmutableArray<ResolvedReportPlacement> Placements);

/// <summary>
/// Child is itself a layout, so placements form a tree keyed by band and element.
/// </summary>
public sealed record ResolvedReportPlacement(
    string BandId,
    string ElementId,
    ResolvedReportLayout Child);

public sealed record ReportDefinitionDiagnostic(
    ReportDefinitionIssue Issue,
    string Pointer,
    string? Subject = null,
    SavedFilterValidation? FilterValidation = null)
{
    public ImmutableArray<PublishedModelCompatibilityIssue> ModelIssues { get; init; } =
        ImmutableArray<PublishedModelCompatibilityIssue>.Empty;

    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public FormulaCatalogDiagnostic? FormulaDiagnostic { get; init; }

    /// <summary>
    /// With no initializer this stays a default ImmutableArray and is left out of JSON unless set;
    /// an Empty array is still written.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<string> FormulaCyclePath { get; init; }
}

public sealed record ReportDefinitionLoad(
    ReportDefinitionCatalog Catalog,
    ReportDefinitionDiagnostic Diagnostic);

public sealed record ReportDraftPublishResult(
    ReportDefinitionCatalog Catalog,
    ReportDefinitionDiagnostic Diagnostic);
