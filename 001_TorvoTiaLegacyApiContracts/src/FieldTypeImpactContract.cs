/*
 * Declares the field type conversion rules, the impact issue codes, the per-value failure reasons
 * and the value coverage kinds.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Numbered from 1, with the second member implicitly 2, so zero is unnamed; FieldValueCoverage
/// below follows the same pattern.
/// </summary>
public enum FieldTypeConversionRule
{
    IntegerToFixedDecimal = 1,
    IntegralDecimalToInt64
}

public enum FieldTypeImpactIssue
{
    InvalidRequest,
    PublicationMismatch,
    DependencyScopeMismatch,
    IncompleteDependencies,
    UnsupportedPolicy,
    ProjectionScopeMismatch,
    InvalidCoverage,
    InvalidRecordId,
    DuplicateRecord,
    MissingValue,
    InvalidSourceValue
}

public enum FieldTypeValueFailure
{
    NullNotAllowed,
    DecimalPrecisionExceeded,
    FractionalPartWouldBeLost,
    IntegerRangeExceeded
}

public enum FieldValueCoverage
{
    Sample = 1,
    CompleteSnapshot
}
