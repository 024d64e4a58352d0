/*
 * Gathers, for one resolved report revision, its parameters, its parameter-linked bindings, its
 * filter bindings and the set of published attributes the report reads. It exposes them as a
 * single dependency record that attribute usage lookups run against.
 */
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record ReportAttributeFilterBinding(
    string DatasetId,
    string PredicatePath,
    PublishedAttributeId Attribute);

public sealed class ReportAttributeUsageEvidence
{
    private readonly PublishedModelRevision model;

    internal ReportAttributeUsageEvidence(
        ReportRunRevision revision,
        PublishedModelRevision model,
        ResolvedReportRevision report,
        ImmutableArray<ReportAttributeFilterBinding> filterBindings)
    {
        Revision = revision;
        this.model = model;
        Parameters = report.Definition.Parameters;
        // Bindings without a parameter are dropped, so only parameter-linked bindings remain.
        ParameterBindings = report.Bindings
            .Where(static binding => binding.Parameter is not null)
            .ToImmutableArray();
        FilterBindings = filterBindings;
        // Attributes come from three sources: each dataset's ids paired with that dataset's class,
        // the filter bindings, and calculated-field dependencies. Duplicates are removed, so an
        // attribute listed in both a dataset and a filter appears once, and the result is ordered
        // by class and then by attribute.
        var attributes = report.Definition.Datasets
            .SelectMany(static dataset => dataset.AttributeIds.Select(id => new PublishedAttributeId(dataset.ClassId, id)))
            .Concat(filterBindings.Select(static binding => binding.Attribute))
            .Concat(report.CalculatedFields.SelectMany(static field => field.AttributeDependencies))
            .Distinct()
            .OrderBy(static attribute => attribute.ClassId)
            .ThenBy(static attribute => attribute.AttributeId)
            .ToImmutableArray();
        // True when any band element has a non-empty property set; the dependency record receives
        // its negation.
        var decorationsPresent = report.Definition.Bands
            .SelectMany(static band => band.Elements)
            .Any(static element => !element.Properties.IsEmpty);
        Dependencies = new PublishedArtifactDependencies(
            new PublishedArtifactId(PublishedArtifactKind.Report, revision.ReportId),
            !decorationsPresent,
            attributes,
            []);
    }

    public ReportRunRevision Revision { get; }
    public ImmutableArray<ReportParameter> Parameters { get; }
    public ImmutableArray<ResolvedReportBinding> ParameterBindings { get; }
    public ImmutableArray<ReportAttributeFilterBinding> FilterBindings { get; }
    public PublishedArtifactDependencies Dependencies { get; }

    /// <summary>
    /// Wraps this report's single dependency record in a one-artifact snapshot over the stored
    /// model and revision, then delegates the search to the shared lookup.
    /// </summary>
    public PublishedAttributeUsage Find(PublishedAttributeId attribute)
        => PublishedAttributeUsageLookup.Find(
            new PublishedArtifactDependencySnapshot(
                1,
                model,
                Revision.ModelRevision,
                true,
                [Dependencies.Artifact],
                [Dependencies]),
            attribute);
}
