namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Reasons an edit to a dashboard draft is refused, from revision mismatches to invalid element,
/// binding, filter and drill-down edits.
/// </summary>
public enum DashboardDraftEditIssue
{
    RevisionMismatch, ElementMissing, TargetIndexOutOfRange, InvalidFormattingEdit,
    InvalidPropertyEdit, InvalidBindingEdit, InvalidInteractionEdit, InvalidElementInsertion,
    IncidentEdgesRequireConfirmation, InvalidElementCopy, InvalidFilterEdit,
    InvalidDrillDownEdit
}
