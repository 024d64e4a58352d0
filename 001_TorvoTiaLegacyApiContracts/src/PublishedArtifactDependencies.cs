namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Resolved dependency edges for one published artifact.</summary>
public sealed record PublishedArtifactDependencies(
    PublishedArtifactId Artifact,
    bool IsComplete,
    IReadOnlyList<PublishedAttributeId> Attributes,
    IReadOnlyList<PublishedArtifactId> Artifacts);
