/*
 * Twelve members numbered by position from CapabilityUnavailable as 0; inserting one mid-list
 * renumbers every later member.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedFormStateIssue
{
    CapabilityUnavailable,
    ComponentNotPublished,
    InconsistentRevision,
    InvalidAllowedStates,
    InvalidDeclaration,
    InvalidObservedState,
    InvalidProposedState,
    InvalidRecord,
    InvalidStateBinding,
    PublicationMismatch,
    StaleRevision,
    TargetMismatch
}
