namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Dependency snapshot for the published artifacts of one model revision.
/// </summary>
/// <param name="SchemaVersion">Version of this snapshot contract.</param>
/// <param name="Model">The exact published model this snapshot describes.</param>
public sealed record PublishedArtifactDependencySnapshot(
    int SchemaVersion,
    PublishedModelRevision Model,
    string DependencyModelRevision,
    bool IsInventoryComplete,
    IReadOnlyList<PublishedArtifactId> PublishedArtifacts,
    IReadOnlyList<PublishedArtifactDependencies> Dependencies)
{
    /// <summary>Current snapshot schema version.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Optional and settable only through an object initializer, not the positional constructor.
    /// Null means no context was given. It still counts in record equality.
    /// </summary>
    public string? ModelContext { get; init; }
}
