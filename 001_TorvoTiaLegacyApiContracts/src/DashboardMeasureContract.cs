/*
 * Declares the dashboard measure surfaces and the measure issue codes; both enums number their
 * members implicitly from zero.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum DashboardMeasureSurface
{
    /// <summary>
    /// Unspecified is 0, so it is what an unset DashboardMeasureSurface holds.
    /// </summary>
    Unspecified,
    Tooltip,
    Export,
    DrillDown
}

public enum DashboardMeasureIssue
{
    InvalidDefinition,
    InvalidPublication,
    ModelScopeMismatch,
    ClassNotPublished,
    FieldNotPublished,
    InvalidAggregate,
    SourceTypeMismatch,
    InvalidPrecision,
    EmptySetDeclarationMissing,
    InvalidSelection,
    InvalidFilter,
    InvalidExpectedScope,
    IncomparableScope,
    InvalidRowCount,
    MissingResult,
    ResultTypeMismatch,
    PrecisionMismatch,
    EmptySetMismatch,
    CountMismatch,
    InvalidObservation,
    RowCountMismatch,
    ValueMismatch
}
