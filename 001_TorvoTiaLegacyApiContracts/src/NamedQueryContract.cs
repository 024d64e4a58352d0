/*
 * Declares the named query attribute use kinds and the definition and page issue codes, each enum
 * numbered implicitly from zero.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum NamedQueryAttributeUseKind
{
    Projection,
    Filter,
    Ordering,
    Grouping,
    Aggregate,
    ReverseLink,
    GroupCountKey,
    Output
}

public enum NamedQueryIssue
{
    InvalidPublication,
    ModelContextMismatch,
    ModelRevisionMismatch,
    InvalidDefinition,
    DuplicateVersion,
    UnknownVersion,
    InvalidShape,
    InvalidParameterDeclaration,
    InvalidFilter,
    InvalidResultColumns,
    FieldNotPublished,
    FieldMetadataChanged,
    InvalidReverseLink,
    InvalidArgument,
    MissingArgument,
    ExtraArgument,
    DuplicateArgument,
    ArgumentTypeMismatch,
    NullOperand,
    InvalidOperand,
    StaleBaseVersion,
    VersionNotIncreasing
}

/// <summary>
/// ScopeMismatch is 0 and ExecutionComplete is 7; appending keeps the existing values, while
/// inserting shifts them.
/// </summary>
public enum NamedQueryPageIssue
{
    ScopeMismatch,
    InvalidPage,
    InvalidSnapshotRevision,
    SnapshotRevisionMismatch,
    InvalidCursor,
    ContinuationMismatch,
    IncompatibleResult,
    ExecutionComplete
}
