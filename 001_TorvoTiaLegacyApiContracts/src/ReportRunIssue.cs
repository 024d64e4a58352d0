/*
 * Twenty members in alphabetical order, numbered by position from CapabilitiesMissing as 0, the
 * default; any stored or transmitted number depends on keeping this order.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum ReportRunIssue
{
    CapabilitiesMissing,
    CapabilityRevisionMismatch,
    DuplicateParameter,
    IncompatibleAdapter,
    InvalidLocale,
    InvalidOutputCapability,
    InvalidParameterValue,
    InvalidParameters,
    InvalidRequest,
    InvalidSelectedRecordId,
    InvalidSnapshotRevision,
    MissingParameter,
    ModelContextMismatch,
    ModelRevisionMismatch,
    OutputNotAdvertised,
    OutputUnavailable,
    ReportRevisionNotPublished,
    SelectedRecordClassNotPublished,
    SelectedRecordScopeMismatch,
    UnknownParameter
}
