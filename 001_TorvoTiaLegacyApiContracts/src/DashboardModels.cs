using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Advisory diagnostic for a dashboard catalog file. It never implies that startup must fail.</summary>
public sealed record DashboardCatalogDiagnostic(
    DashboardCatalogIssue Issue,
    string Pointer,
    string? Subject = null,
    DashboardMeasureDiagnostic? MeasureDiagnostic = null)
{
    /// <summary>Every published-model rule that failed for this layout reference, in stable rule order. This is
    /// empty when the failure was not a reference to a published model (missing or corrupt dashboard) or when a
    /// validator with no detail contract reports the whole reference unusable.</summary>
    public ImmutableArray<PublishedModelCompatibilityIssue> ModelIssues { get; init; } =
        ImmutableArray<PublishedModelCompatibilityIssue>.Empty;

    /// <summary>The filter node's detailed outcome when the failing subject was a filter or filter binding. Null for
    /// every other issue.</summary>
    public SavedFilterValidation? FilterValidation { get; init; }

    /// <summary>
    /// Repository-relative POSIX path of the failing dashboard JSON document, set only when the diagnostic points at a
    /// specific dashboard file. Null for catalog-wide diagnostics and for every non-dashboard subject.
    /// </summary>
    public string? JsonPath { get; init; }
}

/// <summary>
/// Outcome of loading the dashboard catalog: the catalog, plus at most one advisory diagnostic. The
/// catalog is declared non-nullable, so it is present even when a diagnostic is reported. A
/// non-null diagnostic never means startup must fail, and a null one means the load reported no
/// issue. It has the same shape as the publish result but is a separate type, so load and publish
/// outcomes are never interchangeable and can change independently.
/// </summary>
public sealed record DashboardCatalogLoad(DashboardCatalog Catalog, DashboardCatalogDiagnostic? Diagnostic);

/// <summary>Outcome of checking and, when valid, replacing the dashboard catalog set.</summary>
public sealed record DashboardDraftPublishResult(DashboardCatalog Catalog, DashboardCatalogDiagnostic? Diagnostic);

/// <summary>Outcome of editing one dashboard against an immutable draft base.</summary>
public sealed record DashboardDraftEditResult(DashboardDraft Draft, DashboardDraftEditIssue? Issue)
{
    /// <summary>Advisory style-contract diagnostics for an applied style edit.</summary>
    public DashboardCatalogDiagnostic? FormattingDiagnostic { get; init; }

    /// <summary>Advisory settings diagnostics for a heading property edit.</summary>
    public DashboardCatalogDiagnostic? PropertyDiagnostic { get; init; }

    /// <summary>Advisory field/control diagnostics, never a startup gate.</summary>
    public DashboardCatalogDiagnostic? BindingDiagnostic { get; init; }

    /// <summary>Advisory source-target validation.</summary>
    public DashboardCatalogDiagnostic? InteractionDiagnostic { get; init; }

    /// <summary>Advisory palette-destination diagnostic for a saved insert.</summary>
    public DashboardCatalogDiagnostic? InsertionDiagnostic { get; init; }

    /// <summary>The interaction edges incident to the edited dashboard; empty unless the edit reports them.</summary>
    public ImmutableArray<DashboardInteractionEdge> IncidentEdges { get; init; } = ImmutableArray<DashboardInteractionEdge>.Empty;

    /// <summary>Advisory clone destination validation.</summary>
    public DashboardCatalogDiagnostic? CopyDiagnostic { get; init; }

    /// <summary>Advisory filter-shape validation.</summary>
    public DashboardCatalogDiagnostic? FilterDiagnostic { get; init; }

    /// <summary>Advisory drill-down button and target validation.</summary>
    public DashboardCatalogDiagnostic? DrillDownDiagnostic { get; init; }
}
