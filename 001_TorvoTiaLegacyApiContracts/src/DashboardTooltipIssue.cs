/*
 * Declares thirteen dashboard tooltip issue codes, numbered implicitly from zero in declaration
 * order.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum DashboardTooltipIssue
{
    MissingResult,
    ScopeMismatch,
    InvalidPointAddress,
    UnknownElement,
    AmbiguousElement,
    UnknownSeries,
    AmbiguousSeries,
    UnknownPoint,
    AmbiguousPoint,
    InvalidLayout,
    UnsupportedSlot,
    DuplicateSlot,
    InvalidResult
}
