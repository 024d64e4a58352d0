namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Typed identifier for one published artifact within a revision.</summary>
public readonly record struct PublishedArtifactId(
    PublishedArtifactKind Kind,
    string Id);
