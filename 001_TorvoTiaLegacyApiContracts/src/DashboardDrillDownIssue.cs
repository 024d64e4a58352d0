namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Issue codes for drill-down requests on dashboard results. Explicit numbers 0 to 13 keep each
/// value fixed even if members are reordered.
/// </summary>
public enum DashboardDrillDownIssue
{
    MissingResult = 0, StaleResult = 1, MissingPoint = 2, UnknownElement = 3,
    HierarchyNotPublished = 4, UnknownSeries = 5, UnknownPoint = 6,
    StaleLevel = 7, NoNextLevel = 8, InvalidPointKey = 9,
    DuplicateElement = 10, DuplicateSeries = 11, StaleSelection = 12,
    DrillPathMismatch = 13
}
