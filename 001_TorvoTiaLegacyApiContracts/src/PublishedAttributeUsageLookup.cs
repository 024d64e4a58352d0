/*
 * Finds the published artifacts that use one published attribute, either directly or through
 * chains of artifact-to-artifact dependencies, from a dependency snapshot. Find checks the
 * snapshot and the queried attribute first, and walks the dependency declarations only when none
 * of those checks raised an issue. FindMatches validates the inventory and the declarations,
 * collects the artifacts that name the attribute, and builds reverse edges. Traverse then spreads
 * breadth-first along those edges. Problems found here are returned as issue records, and both
 * usages and issues come back in a fixed sort order.
 */
namespace TorvoTia.LegacyApi.Contracts;

public static class PublishedAttributeUsageLookup
{
    /// <summary>
    /// A null snapshot short-circuits to a result that carries only SnapshotMissing. Otherwise the
    /// model index and its compatibility issues come from IndexModel, and the checks below add to
    /// issues.
    /// </summary>
    public static PublishedAttributeUsage Find(
        PublishedArtifactDependencySnapshot? snapshot,
        PublishedAttributeId attribute)
    {
        if (snapshot is null)
        {
            return new(
                attribute,
                null,
                Array.Empty<PublishedArtifactUsage>(),
                [new(PublishedAttributeUsageIssueCode.SnapshotMissing)],
                Array.Empty<PublishedModelCompatibilityIssue>());
        }

        var issues = new List<PublishedAttributeUsageIssue>();
        var compatibilityIssues = new List<PublishedModelCompatibilityIssue>();
        var primaryModelRevision = snapshot.Model?.ModelRevision;
        var index = PublishedModelCompatibilityAnalyzer.IndexModel(
            snapshot.Model,
            PublishedModelEvidenceSource.CurrentModel,
            compatibilityIssues);

        if (snapshot.SchemaVersion != PublishedArtifactDependencySnapshot.CurrentSchemaVersion)
        {
            issues.Add(new(PublishedAttributeUsageIssueCode.UnsupportedSnapshotVersion));
        }

        // The comparison is ordinal, and two null revisions count as equal, so this check passes
        // when both the model revision and the dependency revision are missing.
        if (!string.Equals(
                snapshot.DependencyModelRevision,
                primaryModelRevision,
                StringComparison.Ordinal))
        {
            issues.Add(new(PublishedAttributeUsageIssueCode.DependencyRevisionMismatch));
        }

        // A zero class or attribute id makes the query invalid. The published-fields lookup runs
        // only for nonzero ids, and only when IndexModel returned an index.
        if (attribute.ClassId == 0
            || attribute.AttributeId == 0)
        {
            issues.Add(new(
                PublishedAttributeUsageIssueCode.InvalidQueriedAttribute,
                ReferencedAttribute: attribute));
        }
        else if (index is not null
            && !index.Fields.ContainsKey(attribute))
        {
            issues.Add(new(
                PublishedAttributeUsageIssueCode.AttributeNotPublished,
                ReferencedAttribute: attribute));
        }

        IReadOnlyList<PublishedArtifactUsage> usages = Array.Empty<PublishedArtifactUsage>();
        // Usages are computed only when the model was indexed and every check above passed. A null
        // index leaves usages empty without any issue from this method.
        if (index is not null && issues.Count == 0)
        {
            // The three inventory checks add issues but do not stop the search, so matches can be
            // returned alongside ArtifactInventoryIncomplete.
            if (!snapshot.IsInventoryComplete)
            {
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.ArtifactInventoryIncomplete));
            }

            if (snapshot.PublishedArtifacts is null)
            {
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.ArtifactInventoryMissing));
            }

            if (snapshot.Dependencies is null)
            {
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.DependencyDeclarationsMissing));
            }

            var inventory = snapshot.PublishedArtifacts;
            var declarations = snapshot.Dependencies;
            if (inventory is not null && declarations is not null)
            {
                usages = FindMatches(
                    attribute,
                    index.Fields,
                    inventory,
                    declarations,
                    issues);
            }
        }

        // The sort gives a fixed order: by code, then issues without an artifact before those with
        // one, then by artifact, referenced artifact and referenced attribute. The default
        // fallbacks only feed the comparer for entries already grouped as absent.
        return new(
            attribute,
            primaryModelRevision,
            usages,
            Array.AsReadOnly(issues
                .Distinct()
                .OrderBy(issue => issue.Code)
                .ThenBy(issue => issue.Artifact.HasValue)
                .ThenBy(issue => issue.Artifact ?? default, ArtifactOrder)
                .ThenBy(issue => issue.ReferencedArtifact.HasValue)
                .ThenBy(
                    issue => issue.ReferencedArtifact ?? default,
                    ArtifactOrder)
                .ThenBy(issue => issue.ReferencedAttribute?.ClassId)
                .ThenBy(issue => issue.ReferencedAttribute?.AttributeId)
                .ToArray()),
            Array.AsReadOnly(compatibilityIssues
                .Distinct()
                .OrderBy(issue => issue.Code)
                .ThenBy(issue => issue.ClassId)
                .ThenBy(issue => issue.AttributeId)
                .ToArray()));
    }

    /// <summary>
    /// Works in three passes: over the inventory, over the declarations, then over the sorted valid
    /// artifacts. Each problem is reported into issues, and bad entries are left out of the graph.
    /// </summary>
    private static IReadOnlyList<PublishedArtifactUsage> FindMatches(
        PublishedAttributeId attribute,
        IReadOnlyDictionary<PublishedAttributeId, ClassField> fields,
        IReadOnlyList<PublishedArtifactId> inventory,
        IReadOnlyList<PublishedArtifactDependencies> declarations,
        ICollection<PublishedAttributeUsageIssue> issues)
    {
        // Holds each valid inventory id once. A duplicate stays in this set, so declarations and
        // references naming it are not reported as unknown; a reference to it is reported as
        // ambiguous instead.
        var artifacts = new HashSet<PublishedArtifactId>();
        var duplicateArtifacts = new HashSet<PublishedArtifactId>();
        foreach (var artifact in inventory)
        {
            if (!IsValid(artifact))
            {
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.InvalidArtifactId,
                    artifact));
            }
            else if (!artifacts.Add(artifact))
            {
                duplicateArtifacts.Add(artifact);
                // One issue is added per extra occurrence.
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.DuplicateArtifactId,
                    artifact));
            }
        }

        var byArtifact = new Dictionary<
            PublishedArtifactId,
            PublishedArtifactDependencies>();
        foreach (var declaration in declarations)
        {
            if (declaration is null || !IsValid(declaration.Artifact))
            {
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.InvalidArtifactDeclaration,
                    declaration?.Artifact));
            }
            else if (!artifacts.Contains(declaration.Artifact))
            {
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.UnexpectedArtifactDeclaration,
                    declaration.Artifact));
            }
            else if (!byArtifact.TryAdd(declaration.Artifact, declaration))
            {
                // A second declaration for the same artifact replaces the entry with null, so the
                // third pass skips this owner instead of picking either declaration. Any further
                // declaration takes this branch again.
                byArtifact[declaration.Artifact] = null!;
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.DuplicateArtifactDeclaration,
                    declaration.Artifact));
            }
        }

        var directMatches = new List<PublishedArtifactId>();
        var dependents = new Dictionary<
            PublishedArtifactId,
            List<PublishedArtifactId>>();
        // Visiting owners in ArtifactOrder leaves directMatches and each dependents list sorted.
        // That fixes the breadth-first order, and with it which origin Traverse records.
        foreach (var owner in artifacts.Order(ArtifactOrder))
        {
            // An artifact listed more than once in the inventory gets no traversal edges.
            // References to it are reported as AmbiguousArtifactReference instead.
            if (duplicateArtifacts.Contains(owner))
            {
                continue;
            }

            if (!byArtifact.TryGetValue(owner, out var declaration))
            {
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.MissingArtifactDeclaration,
                    owner));
                continue;
            }

            if (declaration is null)
            {
                // Integrity problem already recorded for this owner.
                continue;
            }

            // An incomplete declaration is reported, but its non-null lists are still used.
            if (!declaration.IsComplete
                || declaration.Attributes is null
                || declaration.Artifacts is null)
            {
                issues.Add(new(
                    PublishedAttributeUsageIssueCode.IncompleteArtifactDeclaration,
                    owner));
            }

            // Distinct keeps an owner from entering directMatches twice, which would make
            // ToDictionary in Traverse throw on a duplicate key.
            foreach (var declared in (declaration.Attributes ?? Array.Empty<PublishedAttributeId>()).Distinct())
            {
                if (declared.ClassId == 0
                    || declared.AttributeId == 0)
                {
                    issues.Add(new(
                        PublishedAttributeUsageIssueCode.InvalidAttributeReference,
                        owner,
                        ReferencedAttribute: declared));
                }
                else if (!fields.ContainsKey(declared))
                {
                    issues.Add(new(
                        PublishedAttributeUsageIssueCode.UnknownAttributeReference,
                        owner,
                        ReferencedAttribute: declared));
                }
                else if (declared == attribute)
                {
                    directMatches.Add(owner);
                }
            }

            // Distinct keeps the same owner from being listed twice under one dependency.
            foreach (var dependency in (declaration.Artifacts ?? Array.Empty<PublishedArtifactId>()).Distinct())
            {
                if (!IsValid(dependency))
                {
                    issues.Add(new(
                        PublishedAttributeUsageIssueCode
                            .InvalidArtifactReference,
                        owner,
                        dependency));
                    continue;
                }

                if (!artifacts.Contains(dependency))
                {
                    issues.Add(new(
                        PublishedAttributeUsageIssueCode
                            .UnknownArtifactReference,
                        owner,
                        dependency));
                    continue;
                }
                if (duplicateArtifacts.Contains(dependency))
                {
                    issues.Add(new(
                        PublishedAttributeUsageIssueCode
                            .AmbiguousArtifactReference,
                        owner,
                        dependency));
                    continue;
                }
                else
                {
                    // Edges are stored reversed: each dependency maps to the owners that declare
                    // it, so the walk runs from a matching artifact to everything that depends on
                    // it.
                    if (!dependents.TryGetValue(
                            dependency,
                            out var values))
                    {
                        dependents.Add(
                            dependency,
                            values = []);
                    }

                    values.Add(owner);
                }
            }
        }

        return Traverse(directMatches, dependents);
    }

    /// <summary>
    /// Breadth-first walk from the direct matches. For every reached artifact, origins records the
    /// artifact it was first reached from, or null for a direct match. TryAdd keeps that first
    /// origin and stops cycles from requeuing. For example, if A declares the attribute, B depends
    /// on A and C depends on B, then dependents is {A:[B], B:[C]} and origins becomes A-&gt;null,
    /// B-&gt;A, C-&gt;B.
    /// </summary>
    private static IReadOnlyList<PublishedArtifactUsage> Traverse(
        List<PublishedArtifactId> direct,
        Dictionary<PublishedArtifactId, List<PublishedArtifactId>> dependents)
    {
        var queue = new Queue<PublishedArtifactId>(direct);
        var origins = direct.ToDictionary(
            id => id,
            _ => (PublishedArtifactId?)null);
        while (queue.TryDequeue(out var current))
        {
            if (!dependents.TryGetValue(current, out var owners))
            {
                continue;
            }

            foreach (var owner in owners)
            {
                if (!origins.TryAdd(owner, current))
                {
                    continue;
                }

                queue.Enqueue(owner);
            }
        }

        // Results are sorted by ArtifactOrder, not by discovery order.
        return Array.AsReadOnly(origins
            .OrderBy(entry => entry.Key, ArtifactOrder)
            .Select(entry => new PublishedArtifactUsage(
                entry.Key,
                entry.Value))
            .ToArray());
    }

    /// <summary>
    /// Valid means a defined Kind value and an Id that is not null, empty or whitespace.
    /// </summary>
    private static bool IsValid(PublishedArtifactId id) =>
        Enum.IsDefined(id.Kind)
        && !string.IsNullOrWhiteSpace(id.Id);

    /// <summary>
    /// Orders by Kind's enum value first, then by Id using an ordinal, culture-independent
    /// comparison.
    /// </summary>
    private static readonly IComparer<PublishedArtifactId> ArtifactOrder =
        Comparer<PublishedArtifactId>.Create((left, right) =>
        {
            var kind = left.Kind.CompareTo(right.Kind);
            return kind == 0
                ? StringComparer.Ordinal.Compare(left.Id, right.Id)
                : kind;
        });

}
