/*
 * Twelve alphabetically ordered members numbered by position, so AttributeNotPublished is 0 and
 * the default.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum SavedFilterIssue
{
    AttributeNotPublished,
    ClassNotPublished,
    FieldNullabilityChanged,
    FieldTypeChanged,
    IncompatibleOperator,
    InvalidClassIdentity,
    InvalidCondition,
    InvalidPublishedModel,
    ModelContextMismatch,
    ModelContextMissing,
    ReferenceMetadataInsufficient,
    ReferenceTargetChanged
}
