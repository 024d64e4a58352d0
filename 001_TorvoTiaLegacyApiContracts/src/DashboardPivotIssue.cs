/*
 * Declares nine dashboard pivot issue codes, numbered implicitly 0 to 8 in declaration order.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum DashboardPivotIssue
{
    MissingResult,
    ScopeMismatch,
    InvalidLayout,
    UnknownElement,
    PivotNotPublished,
    IncompatibleSlot,
    DuplicateSlot,
    InvalidResult,
    DuplicateIntersection
}
