/*
 * Declares the display order of areas and the issue codes for area sets, bindings, selection,
 * display and viewport hit testing; both enums number their members implicitly from zero.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace TorvoTia.LegacyApi.Contracts;

public enum AreaDisplayOrder
{
    /// <summary>
    /// Unspecified is 0, the value an unassigned AreaDisplayOrder field holds, so it separates "not
    /// given" from the three real orders.
    /// </summary>
    Unspecified,
    FrontToBack,
    BackToFront,
    AmbiguousMicroStation
}

public enum AreaSetIssue
{
    PublicationMissing, InvalidSetKey, PublicationMismatch,
    FormNotPublished, InvalidModel, BindingNotPublished,
    AmbiguousBinding, BindingMismatch, InvalidRelationship,
    SetsMissing, SetNotFound, AmbiguousSet, SetKeyMismatch,
    AreasMissing, InvalidAreaIdentity, DuplicateAreaIdentity,
    InvalidGeometry, AreaNotFound, BackgroundMismatch,
    MasterSelectionMismatch, SelectionPlanRejected,
    SetScopeMismatch, FilterResultMissing, StaleFilterResult,
    VisibleRecordIdsMissing, DetailScopeMismatch,
    DetailMasterMismatch, InvalidAreaPosition, StaleDisplay,
    InvalidSelectionRevision, InvalidDisplayOrder,
    InvalidViewport, InvalidViewportPoint, AreaNotHit,
    AmbiguousAreaHit
}
