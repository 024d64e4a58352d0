/*
 * Declares six dashboard interaction issue codes, numbered implicitly 0 through 5 in declaration
 * order.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum DashboardInteractionIssue
{
    StaleSelection,
    UnknownSource,
    InvalidSourceSlot,
    FieldMetadataMismatch,
    InvalidSelectionCondition,
    InvalidDateRange
}
