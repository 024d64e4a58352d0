/*
 * Twenty alphabetically ordered members numbered by position, AmbiguousOrder being 0 and the
 * default; inserting one mid-list renumbers the rest.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum TriggerDiagnosticIssue
{
    AmbiguousOrder,
    CaptureMismatch,
    ContradictoryRollback,
    ContradictoryTransaction,
    DepthLimit,
    DuplicateCall,
    DuplicateEventDeclaration,
    EventNotPublished,
    EvidenceLimit,
    ForeignCall,
    ForeignParent,
    InvalidCall,
    InvalidCapture,
    InvalidEventDeclaration,
    InvalidParentOrder,
    InvalidPublication,
    InvalidSelection,
    MissingParent,
    PhaseMismatch,
    PublicationMismatch
}
