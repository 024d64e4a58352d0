/*
 * Nine members numbered by position; AlreadySaved is 0, so a default value reads as AlreadySaved.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum ReportArtifactSaveOutcome
{
    AlreadySaved,
    AlreadyStoredEquivalent,
    Conflict,
    Expired,
    InvalidContract,
    InvalidRetentionDeadline,
    MismatchedReplay,
    Saved,
    Unavailable
}
