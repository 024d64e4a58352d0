/*
 * Twenty-four members in alphabetical order, numbered by position with CardinalityExceeded as 0
 * and the default; a member inserted mid-list shifts the numbers of all later ones.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum RelationChangeIssue
{
    CardinalityExceeded,
    CurrentSetMismatch,
    DeclarationMismatch,
    DeclarationRevisionMismatch,
    DeleteRestricted,
    DuplicateRecord,
    EndpointClassNotPublished,
    ForeignRecord,
    IncompleteObservation,
    InvalidIntent,
    InvalidModel,
    InvalidRecord,
    InvalidSet,
    LinkMetadataMissing,
    LinkMismatch,
    LinkNotPublished,
    ModelRevisionMismatch,
    ObservationMismatch,
    ObservationMissing,
    PublicationMismatch,
    RecordClassMismatch,
    RequiredReference,
    StaleSetRevision,
    UnknownDeletePolicy
}
