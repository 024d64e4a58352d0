/*
 * Declares twenty-eight database migration issue codes and two small enums, one naming a pending
 * check and one a publication side. All three number their members implicitly from zero, so their
 * defaults are InvalidPlanPin, ApprovedNativeRoute and Source.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum DatabaseMigrationIssueCode
{
    InvalidPlanPin,
    MissingRoute,
    RouteMismatch,
    PublicationMismatch,
    IncompletePublication,
    DeclarationLimitExceeded,
    InvalidPublishedModel,
    InvalidPublicId,
    DuplicatePublicId,
    UnknownRecordClass,
    MissingCorrespondences,
    InvalidCorrespondence,
    DuplicateCorrespondence,
    MissingTargetIdentity,
    TargetIdentityCollision,
    RecordClassMismatch,
    InvalidExternalLink,
    DuplicateExternalKey,
    MissingExternalKey,
    ExternalKeyTargetMismatch,
    MissingRollbackEvidence,
    RollbackPinMismatch,
    InvalidRollbackPackage,
    ContradictoryRollback,
    MissingReverseRoute,
    ReverseRouteMismatch,
    MissingSnapshotEvidence,
    InvalidSnapshotEvidence
}

public enum MigrationPendingCheck
{
    ApprovedNativeRoute,
    InstalledRollback
}

public enum MigrationPublicationSide
{
    Source,
    Target
}
