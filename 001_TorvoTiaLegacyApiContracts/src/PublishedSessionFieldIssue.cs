/*
 * Twenty-one members in alphabetical order and numbered by position, so AccessDeclarationMissing
 * is 0 and the default; adding a member anywhere but the end changes the numbers of those after
 * it.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedSessionFieldIssue
{
    AccessDeclarationMissing,
    ContextMismatch,
    CurrentContextMismatch,
    CurrentModelInvalid,
    CurrentPublicationMissing,
    FieldIdentityChanged,
    FieldNotDeclaredByArtifact,
    FieldNotInOpeningModel,
    FieldReadShapeChanged,
    FieldRemoved,
    FieldTypeChanged,
    FieldWriteShapeChanged,
    InvalidIntent,
    MissingIdentity,
    OpeningArtifactNotPublished,
    OpeningContextMismatch,
    OpeningPinMissing,
    OpeningRevisionMismatch,
    ReferenceEvidenceMissing,
    ReferenceTargetChanged,
    ReportSaveNotSupported
}
