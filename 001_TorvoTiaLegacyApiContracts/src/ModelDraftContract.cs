/*
 * Declares the model draft vocabularies: the dependency kinds for field removal, the draft issue
 * codes, and the property and side of a reconciliation. All four enums number their members
 * implicitly from zero.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum ModelDraftFieldRemovalDependencyKind
{
    Reference,
    ReverseReference,
    UniqueConstraint,
    Extension,
    InheritedField
}

/// <summary>
/// With thirty-eight members numbered 0 to 37, inserting a code anywhere but the end renumbers
/// every code that follows it.
/// </summary>
public enum ModelDraftIssue
{
    InvalidPublication,
    BaseRevisionMismatch,
    AmbiguousIdentity,
    DraftRevisionMismatch,
    InvalidIdentity,
    ClassNotPublished,
    AttributeNotPublished,
    LabelNotPublished,
    InvalidLabel,
    InvalidFieldDeclaration,
    FieldNameCollision,
    AttributeIdCollision,
    FieldTypeNotPublished,
    InvalidReferenceTarget,
    ReferenceTargetNotPublished,
    ModelContextMismatch,
    BaseProjectionMismatch,
    InvalidDraft,
    CompatibilityRejected,
    InvalidFieldName,
    FieldReadOnly,
    FieldRemovalPreflightRequired,
    FieldRemovalBlocked,
    InvalidClassDeclaration,
    ClassIdCollision,
    ClassNameCollision,
    InvalidClassName,
    InvalidTransferSource,
    InvalidTransferMapping,
    MissingTransferMapping,
    UnexpectedTransferMapping,
    UnsupportedTransferExtension,
    UnsupportedTransferFieldOrigin,
    UnsupportedTransferCalculation,
    UnsupportedReconciliation,
    ReconciliationReviewMismatch,
    InvalidReconciliationResolution,
    IncompleteReconciliationResolution
}

public enum ModelDraftReconciliationProperty
{
    Membership,
    Name,
    LocalizedLabel,
    Metadata
}

/// <summary>
/// Proposed is 0, so it is the default side.
/// </summary>
public enum ModelDraftReconciliationSide
{
    Proposed,
    Current
}
