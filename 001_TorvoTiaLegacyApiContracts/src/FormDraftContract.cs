/*
 * Declares the issue codes for form draft editing, publishing and reopening, each enum numbered
 * implicitly from zero.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum FormDraftEditIssue
{
    RevisionMismatch,
    ComponentMissing,
    TargetParentMissing,
    TargetParentNotContainer,
    PlacementCycle,
    TargetIndexOutOfRange,
    CopyIdentityMapMismatch,
    InvalidCopyIdentity,
    DuplicateCopyIdentity,
    UnsupportedDependentReference,
    RegistryEvidenceMissing,
    RegistryEvidenceUnsupported,
    ComponentTypeNotInstalled,
    InvalidComponentIdentity,
    DuplicateComponentIdentity,
    InvalidComponent,
    InvalidPropertyEdit,
    InvalidLabelEdit,
    InvalidBindingEdit,
    InitialFilterClassMissing,
    InvalidInitialFilter
}

/// <summary>
/// BaseRevisionMismatch is 0 here but 2 in FormDraftReopenIssue, and ValidationFailed is 2 here but
/// 6 there, so values must not be compared across these enums.
/// </summary>
public enum FormDraftPublishIssue
{
    BaseRevisionMismatch,
    DraftRevisionMismatch,
    ValidationFailed
}

public enum FormDraftReopenIssue
{
    InvalidJson,
    UnsupportedSchemaVersion,
    BaseRevisionMismatch,
    IdentityMismatch,
    RegistryEvidenceMissing,
    RegistryEvidenceUnsupported,
    ValidationFailed
}
