namespace TorvoTia.LegacyApi.Contracts;

/// <summary>One published artifact associated with an attribute, and the artifact it was reached through, if any.</summary>
public sealed record PublishedArtifactUsage(
    PublishedArtifactId Artifact,
    PublishedArtifactId? ViaArtifact);

/// <summary>Result: artifacts associated with an attribute.</summary>
public sealed class PublishedAttributeUsage
{
    /// <summary>
    /// Internal, so only this assembly builds results. The given lists are stored as passed, not
    /// copied.
    /// </summary>
    internal PublishedAttributeUsage(
        PublishedAttributeId attribute,
        string modelRevision,
        IReadOnlyList<PublishedArtifactUsage> matches,
        IReadOnlyList<PublishedAttributeUsageIssue> issues,
        IReadOnlyList<PublishedModelCompatibilityIssue> modelIssues)
    {
        Attribute = attribute;
        ModelRevision = modelRevision;
        Matches = matches;
        Issues = issues;
        ModelIssues = modelIssues;
        // Splits Matches by provenance, keeping order and duplicates. For [A direct, B via A],
        // direct is [A] and transitive is [B]. These arrays are copied here, so later edits to
        // matches don't reach them.
        DirectArtifactIds = Array.AsReadOnly(matches
            .Where(match => match.ViaArtifact is null)
            .Select(match => match.Artifact)
            .ToArray());
        TransitiveArtifactIds = Array.AsReadOnly(matches
            .Where(match => match.ViaArtifact is not null)
            .Select(match => match.Artifact)
            .ToArray());
    }

    /// <summary>The queried attribute.</summary>
    public PublishedAttributeId Attribute { get; }

    /// <summary>The exact model revision used by the query.</summary>
    public string ModelRevision { get; }

    /// <summary>Associated artifacts and provenance.</summary>
    public IReadOnlyList<PublishedArtifactUsage> Matches { get; }
    public IReadOnlyList<PublishedArtifactId> DirectArtifactIds { get; }
    public IReadOnlyList<PublishedArtifactId> TransitiveArtifactIds { get; }

    /// <summary>Missing or invalid artifact snapshots encountered.</summary>
    public IReadOnlyList<PublishedAttributeUsageIssue> Issues { get; }

    /// <summary>
    /// Schema/model compatibility problems encountered during the query.
    /// The result is complete only when there are none.
    /// </summary>
    public IReadOnlyList<PublishedModelCompatibilityIssue> ModelIssues { get; }

    /// <summary>
    /// Ignores Matches, so an empty result with no issues counts as complete.
    /// </summary>
    public bool IsComplete => Issues.Count == 0 && ModelIssues.Count == 0;
}

/// <summary>One usage-query issue.</summary>
public sealed record PublishedAttributeUsageIssue(
    PublishedAttributeUsageIssueCode Code,
    PublishedArtifactId? Artifact = null,
    PublishedArtifactId? ReferencedArtifact = null,
    PublishedAttributeId? ReferencedAttribute = null);
