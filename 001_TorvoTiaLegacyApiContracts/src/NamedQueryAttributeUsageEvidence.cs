/*
 * Lists every place a named query definition touches a published attribute, then turns that list
 * into a dependency record for the query. Uses are gathered in a fixed order: output or
 * group-count columns, filter predicates, orderings, group aggregates, then the reverse link. Each
 * use gets a slash-separated path into the definition. The distinct attributes, sorted, become the
 * artifact's dependencies. Find wraps those dependencies in a one-artifact snapshot and passes it
 * to the shared usage lookup.
 */
using System.Globalization;
using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;

public sealed record NamedQueryRevision(
    string ModelContext,
    string ModelRevision,
    string QueryId,
    int QueryVersion);

public sealed record NamedQueryAttributeUse(
    NamedQueryAttributeUseKind Kind,
    PublishedAttributeId Attribute,
    string Path,
    string? Operation = null,
    NamedQueryParameter? Parameter = null);

public sealed class NamedQueryAttributeUsageEvidence
{
    /// <summary>
    /// Kept only so Find can build its snapshot.
    /// </summary>
    private readonly PublishedModelRevision model;

    internal NamedQueryAttributeUsageEvidence(
        NamedQueryRevision revision,
        PublishedModelRevision model,
        NamedQueryDefinition definition,
        IReadOnlyDictionary<string, PublishedAttributeId> fields,
        IReadOnlyList<SavedFilterExpressionResult> predicates,
        IReadOnlyDictionary<string, NamedQueryParameter> slots)
    {
        Revision = revision;
        this.model = model;
        ClassId = definition.ClassId;
        Parameters = definition.Parameters;

        QueryRequest request = definition.Shape;
        ImmutableArray<NamedQueryAttributeUse>.Builder uses = ImmutableArray.CreateBuilder<NamedQueryAttributeUse>();
        // Aggregate columns sit at the end of ResultColumns, so they are left out of the output
        // loop. Example: 5 result columns with 2 aggregates means indices 0 to 2 are recorded
        // here.
        int outputCount = request.GroupAggregates?.Count ?? 0;
        bool groupedOutput = request.GroupCountBy is not null;
        // Group-count keys take precedence. Without explicit fields, the paths point at the result
        // columns themselves.
        string outputPath = groupedOutput ? "/shape/groupCountBy" :
            request.Fields is null ? "/resultColumns" : "/shape/fields";
        for (int index = 0; index < definition.ResultColumns.Count - outputCount; index++)
        {
            NamedQueryResultColumn column = definition.ResultColumns[index];
            // Every column field must be present in fields, or the dictionary lookup fails.
            uses.Add(new NamedQueryAttributeUse(
                groupedOutput ? NamedQueryAttributeUseKind.GroupCountKey : NamedQueryAttributeUseKind.Output,
                fields[column.Field],
                ItemPath(outputPath, index)));
        }
        // Predicate paths are relative to the where clause. A matching parameter slot is attached
        // when one exists for that path, otherwise null.
        foreach (SavedFilterExpressionResult predicate in predicates)
        {
            uses.Add(new NamedQueryAttributeUse(
                NamedQueryAttributeUseKind.Filter,
                predicate.Attribute,
                "/shape/where" + predicate.Path,
                predicate.Operator,
                slots.GetValueOrDefault(predicate.Path)));
        }
        // Ordering uses carry the sort direction in the Operation slot.
        if (request.OrderBy is { } order)
            for (int index = 0; index < order.Count; index++)
                uses.Add(new NamedQueryAttributeUse(
                    NamedQueryAttributeUseKind.Ordering,
                    fields[order[index].Field],
                    ItemPath("/shape/orderBy", index),
                    order[index].Direction));
        // Aggregate indexes restart at 0 under their own path, separate from the output column
        // indexes.
        if (request.GroupAggregates is { } aggregates)
            for (int index = 0; index < aggregates.Count; index++)
                uses.Add(new NamedQueryAttributeUse(
                    NamedQueryAttributeUseKind.Aggregate,
                    fields[aggregates[index].Field],
                    ItemPath("/shape/groupAggregates", index),
                    aggregates[index].Operation));
        // The link attribute id is paired with the query's own class id.
        if (request.ReverseLink is { } reverseLink)
            uses.Add(new NamedQueryAttributeUse(
                NamedQueryAttributeUseKind.ReverseLink,
                new PublishedAttributeId(ClassId, reverseLink.LinkAttributeId),
                "/shape/reverseLink"));

        Uses = uses.ToImmutable();
        // Deduplicated and sorted by class, then attribute, so the list does not depend on the
        // order uses were found.
        ImmutableArray<PublishedAttributeId> attributes = [.. Uses.Select(use => use.Attribute)
            .Distinct()
            .OrderBy(attribute => attribute.ClassId)
            .ThenBy(attribute => attribute.AttributeId)];
        // Example: version 3 of query "orders" gives the id "3:orders".
        string queryId = revision.QueryVersion.ToString(CultureInfo.InvariantCulture) + ":" + revision.QueryId;
        Dependencies = new PublishedArtifactDependencies(
            new PublishedArtifactId(PublishedArtifactKind.NamedQuery, queryId),
            IsComplete: true,
            Attributes: attributes,
            []);
    }

    public NamedQueryRevision Revision { get; }
    public int ClassId { get; }
    public IReadOnlyList<NamedQueryParameter> Parameters { get; }
    public ImmutableArray<NamedQueryAttributeUse> Uses { get; }
    public PublishedArtifactDependencies Dependencies { get; }

    /// <summary>
    /// The snapshot holds only this query's artifact and is marked inventory-complete. The result
    /// therefore reflects usage by this query alone.
    /// </summary>
    public PublishedAttributeUsage Find(PublishedAttributeId attribute) =>
        PublishedAttributeUsageLookup.Find(
            new PublishedArtifactDependencySnapshot(
                PublishedArtifactDependencySnapshot.CurrentSchemaVersion,
                model,
                Revision.ModelRevision,
                IsInventoryComplete: true,
                [Dependencies.Artifact],
                [Dependencies]),
            attribute);

    /// <summary>
    /// Example: "/shape/orderBy" and index 1 give "/shape/orderBy/1". The invariant culture keeps
    /// the digits stable.
    /// </summary>
    private static string ItemPath(string path, int index) =>
        path + "/" + index.ToString(CultureInfo.InvariantCulture);
}
