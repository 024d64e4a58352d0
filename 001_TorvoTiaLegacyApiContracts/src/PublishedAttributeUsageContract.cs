/*
 * Declares twenty published attribute usage issue codes, numbered implicitly 0 to 19, from
 * SnapshotMissing (the default) to AmbiguousArtifactReference.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedAttributeUsageIssueCode
{
    SnapshotMissing,
    UnsupportedSnapshotVersion,
    DependencyRevisionMismatch,
    InvalidQueriedAttribute,
    AttributeNotPublished,
    ArtifactInventoryMissing,
    ArtifactInventoryIncomplete,
    InvalidArtifactId,
    DuplicateArtifactId,
    DependencyDeclarationsMissing,
    InvalidArtifactDeclaration,
    UnexpectedArtifactDeclaration,
    DuplicateArtifactDeclaration,
    MissingArtifactDeclaration,
    IncompleteArtifactDeclaration,
    InvalidAttributeReference,
    UnknownAttributeReference,
    InvalidArtifactReference,
    UnknownArtifactReference,
    AmbiguousArtifactReference
}
