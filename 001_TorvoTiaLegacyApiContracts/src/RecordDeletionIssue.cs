/*
 * Twenty members in alphabetical order, numbered by position from CardinalityExceeded as 0;
 * inserting a member mid-list renumbers every later one.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum RecordDeletionIssue
{
    CardinalityExceeded,
    ConflictingSnapshotEvidence,
    DeclarationMissing,
    IncompleteObservation,
    InputLimitExceeded,
    InvalidModel,
    InvalidRequest,
    InvalidSnapshotEvidence,
    LinkCheckLimitExceeded,
    MissingReverseMetadata,
    ObservationMissing,
    PublicationMismatch,
    RecordLimitExceeded,
    RootNotPublished,
    ScopeMismatch,
    SnapshotMissing,
    StaleDeclaration,
    StaleSnapshot,
    UnknownDeletePolicy,
    UnresolvedPublishedLink
}
