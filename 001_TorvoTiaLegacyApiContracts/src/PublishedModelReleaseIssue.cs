/*
 * Twelve members in alphabetical order, numbered by position from
 * BreakingChangeRequiresMajorVersion as 0; any stored number depends on this order.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum PublishedModelReleaseIssue
{
    BreakingChangeRequiresMajorVersion,
    CandidateVersionMustAdvance,
    CompatibilityEvidenceIncomplete,
    ConsumerJournalReferenceMissing,
    InsufficientOverlap,
    InvalidCandidateContractVersion,
    InvalidPreviousContractVersion,
    MajorTransitionJustificationMissing,
    MajorTransitionMissing,
    MajorTransitionRevisionMismatch,
    OverlapDatesMissing,
    PolicyMissing
}
