/*
 * Declares eighteen dashboard result issue codes with implicit values 0 to 17, so inserting a
 * member shifts every later value by one.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum DashboardResultIssue
{
    InvalidSnapshotRevision,
    InvalidObservations,
    IncompatibleElementScope,
    UnknownElement,
    DuplicateElement,
    MissingElement,
    InvalidSeries,
    DuplicateSeries,
    InvalidPoint,
    InvalidBinding,
    DuplicateBinding,
    MissingBinding,
    FieldBindingMismatch,
    InvalidFieldValue,
    InvalidMeasureResult,
    InvalidDrillDownLevel,
    InvalidPointId,
    DuplicatePointId
}
