/*
 * Declares thirty-three published form issue codes, numbered implicitly from 0 (InvalidJson) to 32
 * (InvalidIdentity) in declaration order.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedFormIssue
{
    /// <summary>
    /// InvalidJson is 0, so an unset PublishedFormIssue cannot be told apart from InvalidJson.
    /// </summary>
    InvalidJson,
    CatalogMissing,
    UnsupportedSchemaVersion,
    ModelEvidenceMissingOrInvalid,
    ModelRevisionMissing,
    ModelRevisionMismatch,
    FormsMissing,
    FormIdMissing,
    DuplicateFormId,
    FormRevisionMissing,
    InvalidPlacement,
    InvalidClassReference,
    ClassNotPublished,
    ComponentsMissing,
    ComponentIdMissing,
    DuplicateComponentId,
    ComponentKindMissing,
    ComponentOrderMissing,
    ParentMissing,
    ParentAmbiguous,
    ParentNotContainer,
    PlacementCycle,
    InvalidProperty,
    DuplicateProperty,
    InvalidBinding,
    AmbiguousBinding,
    AttributeNotPublished,
    BindingTypeMismatch,
    ComponentTypeNotInstalled,
    ComponentContainerMismatch,
    InvalidLabel,
    InvalidInitialFilter,
    InvalidIdentity
}
